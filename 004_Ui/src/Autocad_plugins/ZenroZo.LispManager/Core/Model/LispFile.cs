/*
 * Represents one .lsp file and the command names it defines. Read takes the file's write time and
 * text, then ParseCommands blanks out comments and string literals before a regex finds each defun
 * whose name starts with c:. As a result, definitions inside comments or quoted text are not
 * listed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenroZo.LispManager.Core.Model
{
    public sealed class LispCommand
    {
        public LispCommand(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public sealed class LispFile
    {
        /// <summary>
        /// Captures the name after c: up to whitespace, a parenthesis, a quote, an apostrophe or a
        /// semicolon; e.g. (DEFUN C:Draw2 ( / x) yields Draw2.
        /// </summary>
        private static readonly Regex Defun = new Regex(@"\(\s*defun\s+c:([^\s()""';]+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public LispFile(string path)
        {
            Path = path;
            // DisplayName is the file name without extension, e.g. C:\Lisp\walls.lsp gives walls;
            // the tree and search use it.
            DisplayName = System.IO.Path.GetFileNameWithoutExtension(path);
            Commands = new List<LispCommand>();
        }

        public string Path { get; private set; }
        public string DisplayName { get; private set; }
        public bool Missing { get; set; }
        public DateTime Modified { get; set; }
        public List<LispCommand> Commands { get; private set; }

        // Файл библиотеки: команды - функции (defun c:ИМЯ ...) в порядке определения.
        public static LispFile Read(string path)
        {
            var file = new LispFile(path);
            file.Modified = File.GetLastWriteTime(path);
            file.Commands.AddRange(ParseCommands(File.ReadAllText(path)));
            return file;
        }

        // Комментарии (; до конца строки, ;| ... |;) и строки не просматриваются; повторное определение не дублирует команду.
        public static List<LispCommand> ParseCommands(string text)
        {
            var code = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                char c = text[i];
                // Block comment: skip to the closing |;, or to the end of the text if it is never
                // closed. The appended space keeps tokens on either side from joining.
                if (c == ';' && i + 1 < text.Length && text[i + 1] == '|')
                {
                    int end = text.IndexOf("|;", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? text.Length : end + 2;
                    code.Append(' ');
                }
                else if (c == ';')
                {
                    while (i < text.Length && text[i] != '\n') i++;
                }
                else if (c == '"')
                {
                    // A backslash skips the next character, so an escaped quote does not end the
                    // string; an unterminated string consumes the rest of the text.
                    for (i++; i < text.Length && text[i] != '"'; i++)
                        if (text[i] == '\\') i++;
                    // Steps past the closing quote.
                    i++;
                    code.Append(' ');
                }
                else
                {
                    code.Append(c);
                    i++;
                }
            }

            var result = new List<LispCommand>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match m in Defun.Matches(code.ToString()))
            {
                string name = m.Groups[1].Value;
                // Names are compared ignoring case, so c:FOO and c:foo give one command, kept with
                // the spelling and position of the first.
                if (seen.Add(name)) result.Add(new LispCommand(name));
            }
            return result;
        }
    }
}
