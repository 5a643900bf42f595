/*
 * Parses a decimal number from a character span starting at a given index and moves that index
 * past it, so a caller can read several words from one line without making substrings.
 */
using System;
using System.Runtime.CompilerServices;

namespace PathMaster 
{

public static class FastFloatParser
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ParseFloat(ReadOnlySpan<char> s, ref int start_index)
    {
        int i = start_index;
        int len = s.Length;

        bool negative = false;

        // Пропуск пробелов
        while (i < len && char.IsWhiteSpace(s[i]))
        {
            i++;
        }

        // Проверка на отрицательное число
        if (i < len)
        {
            if (s[i] == '-')
            {
                negative = true;
                i++;
            }
            else if (s[i] == '+')
            {
                i++;
            }
        }

        // Digits build integers and the fraction is scaled once at the end; there is no exponent,
        // so "1e3" stops at 'e' and yields 1.
        int intPart = 0;
        int fractionPart = 0;
        int fractionDigits = 0;
        bool fractionStarted = false;

        while (i < len)
        {
            char c = s[i];

            if (c >= '0' && c <= '9')
            {
                if (!fractionStarted)
                {
                    intPart = (intPart * 10) + (c - '0');
                }
                else
                {
                    fractionPart = (fractionPart * 10) + (c - '0');
                    fractionDigits++;
                }
            }
            else if (c == '.' && !fractionStarted)
            {
                fractionStarted = true;
            }
            else
            {
                break; // конец числа
            }

            i++;
        }

        // Points at the character that ended the number, e.g. "-12.5Y3" from 0 returns -12.5 with
        // the index at 5 on 'Y'; with no digits the result is 0.
        start_index = i;

        float result = intPart;

        if (fractionDigits > 0)
            result += fractionPart / MathF.Pow(10, fractionDigits);

        return negative ? -result : result;
    }
}
}
