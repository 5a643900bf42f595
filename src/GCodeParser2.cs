/*
 * Parses G-code text line by line into one reused GCodeCommand2, taken either from lines already
 * loaded for the trajectory or straight from a file. ParseLine walks the characters and hands each
 * address letter to ProcessCommand, which reads the number after it and stores it as an axis,
 * feed, spindle, tool, parameter or G/M code. The command is passed by ref so the stores land in
 * the caller's struct.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace PathMaster 
{
public class GCodeParser2
{
    public static void ParseAndProcess()
    {
        GCodeCommand2 command = new();

        for (int i = 0; i < MainWindow.file_lines_count; i++)
        {
            ReadOnlySpan<char> line = MainWindow.GetLine(i, true);
            // Clearing before every line keeps words from carrying over; it resets values and
            // counts but keeps the code arrays.
            command.Clear();
            ParseLine(line, ref command);
        }
    }

    public static void ParseAndProcessFile(string filePath)
    {
        GCodeCommand2 command = new();

        using var reader = new StreamReader(filePath);
        
        ReadOnlySpan<char> line;
        while ((line = reader.ReadLine()) != null)
        {
            command.Clear();
            ParseLine(line, ref command);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void ParseLine(ReadOnlySpan<char> line, ref GCodeCommand2 command)
    {
        // Example: "N10 G1 X5.5 (move) ; rest" adds G code 1, sets X to 5.5, skips the bracketed
        // comment and stops at ';'; N10 is parsed but SetParameter drops it.
        int i = 0;
        int len = line.Length;
        
        while (i < len)
        {
            char c = line[i];
            
            switch (c)
            {
                case ' ':
                    i++;
                    break;
                    
                // A semicolon, percent sign or slash ends the scan for the rest of the line,
                // wherever it appears.
                case ';':
                case '%':
                case '/':
                    return;

                case '(':
                    i = SkipComment(line, i);
                    break;

                case 'G': case 'M': case 'X': case 'Y': case 'Z':
                case 'A': case 'B': case 'C':
                case 'U': case 'V': case 'W':
                case 'F': case 'S': case 'T':
                case 'R': case 'Q': case 'P':
                case 'I': case 'J': case 'K':
                case 'D': case 'H': case 'L':
                case 'N': case 'O':
                    i++;
                    ProcessCommand(c, line, ref i, ref command);
                    break;
                    
                // Lowercase letters are shifted to uppercase by subtracting 32, e.g. 'x' (120)
                // becomes 'X' (88); anything else, such as tabs, stray digits or unlisted
                // capitals, is skipped one character at a time.
                default:
                    // Проверяем строчные буквы
                    if (c >= 'a' && c <= 'z')
                    {
                        c = (char)(c - 32); // Преобразуем в верхний регистр
                        i++;
                        ProcessCommand(c, line, ref i, ref command);
                    }
                    else
                    {
                        i++;
                    }
                    break;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ProcessCommand(char c, ReadOnlySpan<char> line, ref int i, ref GCodeCommand2 command)
    {
        // Moves i past the number; a letter with no digits after it yields 0, so a bare "G"
        // records G code 0.
        float v = FastFloatParser.ParseFloat(line, ref i);
    
        switch (c)
        {
            case 'G':
            case 'M':
                ProcessGMCode(c, v, ref command);
                break;
                
            case 'X': case 'Y': case 'Z':
            case 'A': case 'B': case 'C':
            case 'U': case 'V': case 'W':
                command.SetAxis(c, v);
                break;
                
            case 'F': command.F = v; break;
            case 'S': command.S = v; break;
            // The cast truncates, e.g. T2.7 gives tool 2; G and M values are truncated the same
            // way.
            case 'T': command.T = (int)v; break;
            
            // Параметры
            case 'H': case 'I': case 'J': case 'K': case 'L':
            case 'P': case 'Q': case 'R': case 'D': case 'E':
            case 'N': case 'O':
                command.SetParameter(c, v);
                break;
        }
    }
    
    /// <summary>
    /// Returns the index just past the first ')' after start, or the line length if none follows,
    /// e.g. "(abc)X1" from 0 returns 5, pointing at 'X'.
    /// </summary>
    private static int SkipComment(ReadOnlySpan<char> line, int start)
    {
        // Пропускаем комментарий (но не точку с запятой, так как это обрезает всю строку)
        int i = start + 1;
        
        // Ищем закрывающую скобку
        while (i < line.Length && line[i] != ')')
        {
            i++;
        }
        
        // Если скобка не найдена, возвращаем конец строки
        if (i >= line.Length)
        {
            return i;
        }
        
        // Пропускаем закрывающую скобку
        return i + 1;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void ProcessGMCode(char code, float value, ref GCodeCommand2 command)
    {
        if(code == 'G')
        {
            command.AddGCode((int)value);
        }
        if(code == 'M')
        {
            command.AddMCode((int)value);
        }
    }

}
}
