using System.Text.RegularExpressions;
using System;
using System.Linq;
using Integrator.Services.Exchange.ShtrihM.Common;

namespace Integrator.Services.Exchange.ShtrihM.Models.Common
{
    public class ProcessingInstrResult
    {
        public string DateTime { get; set; }
        public string FileId { get; set; }
        public string ProcessingResultCode { get; set; }

        /// <summary>
        /// Возвращает true, если это валидное описание процедуры обработки флаг-файлов (стоит внутри квадратных скобок на первой строчке флаг-файла).
        /// </summary>
        /// <param name="firstLine">Первая строчка флаг-файла</param>
        /// <param name="context">Этот параметр для случая неподготовленного флаг-файла, для обработки ошибки</param>
        /// <returns></returns>
        public static bool IsOk(string firstLine, IGlobalContext context)
        {
            // The anchors require the whole line to start with '[' and end with ']'. An empty line
            // passes only when low validation is off and the exchange folder holds no flag files.
            return Regex.IsMatch(firstLine, @"^\[(.*?)]$")
                        || (!context.NeedLowFlagFileValidation && firstLine == string.Empty && context.GetCountOfFileInFolder(Settings.InExchDir, Settings.FlagFileExtension) == 0);
        }

        public static ProcessingInstrResult Create(string firstLine, IGlobalContext context)
        {
            ProcessingInstrResult ret = new ProcessingInstrResult();

            if (IsOk(firstLine, context))
            {
                // In this case all three properties stay null.
                if (string.Empty.Equals(firstLine)) // только в случае пустого флаг-файла
                    return ret;

                // The outer brackets are cut off before the split: "[a][b][c]" gives "a", "b", "c".
                // Parts the line does not hold stay null.
                var parts = firstLine.Substring(1, firstLine.Length - 2).Split(new[] { "][" }, StringSplitOptions.None);

                ret.DateTime = parts[0];
                ret.FileId = parts.ElementAtOrDefault(1);
                ret.ProcessingResultCode = parts.ElementAtOrDefault(2);

                return ret;
            }
            else
            {
                // The caller gets an ArgumentException here, not FlagFileFormatViolationException.
                throw new ArgumentException("Isn't valid for " + firstLine);
            }
        }
    }
}
