/*
 * Stand-in for the Jace expression library, which the package registry here does not serve: the
 * program only constructs a CalculationEngine and names Jace.Tokenizer in a using.
 */
namespace Jace
{
    public class CalculationEngine
    {
    }
}

namespace Jace.Tokenizer { }
