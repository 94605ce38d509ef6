using Integrator.Services.Exchange.ShtrihM.Common;
using Integrator.Services.Exchange.ShtrihM.Models.Import;
using System;
using System.Linq;
using System.Text;

namespace Integrator.Services.Exchange.ShtrihM.Models.Common
{

    /// <summary>
    /// Представление содержимого флаг-файла.
    /// Формально содержимое флаг-файлов регламентируется, однако к исполнению регламент не обязателен (формат первой строки file_name.flg <> точке обмена),
    /// что вытекает из его структуры и размерности полей.
    /// </summary>
    class FlagFileContent
    {
        private static Encoding _flagFileEncoding = Encoding.GetEncoding(Settings.ECR_FLAG_FILE_ENCODING);

        /// <summary>
        /// Files of zero or one byte count as empty, so a lone byte is treated like no content at
        /// all.
        /// </summary>
        private static bool _isFlagFileContentEmpty(string fileFullName)
        {
            byte[] fileData = System.IO.File.ReadAllBytes(fileFullName);
            return fileData == null || fileData.Length == 0 || fileData.Length == 1;
        }

        private static string[] _readFlagFileAsStringArray(string fileFullName)
        {
            return
                System.IO.File.ReadAllLines(fileFullName, _flagFileEncoding);
        }
        
        /// <summary>
        /// Throws FlagFileFormatViolationException when the first line is neither a command count
        /// matching the template count nor an accepted processing result.
        /// </summary>
        public static void ValidateContent(string flagFile, IGlobalContext context)
        {
            // Empty files are skipped only while low validation is off; with it on they still go
            // through the checks below.
            if (_isFlagFileContentEmpty(flagFile) && (!context.NeedLowFlagFileValidation))
                return; // файлы с пустым содержимым считаются служебными и игнорируются

            string[] contentArray = _readFlagFileAsStringArray(flagFile);
            // An empty file has no lines; it is checked as one empty first line.
            string firstLine = contentArray.FirstOrDefault() ?? string.Empty;

            OutgoingDataCount outgoingDataCount;

            if (OutgoingDataCount.TryParse(firstLine, out outgoingDataCount)) // здесь два варианта, первый
            {
                // Each configured template needs one announced command, so any difference rejects
                // the file.
                if (outgoingDataCount.Commands != context.Shablons.Count)
                    throw new FlagFileFormatViolationException(
                        $"Commands count <> shablons count in {flagFile}, shablons count {context.Shablons.Count}, commands count {outgoingDataCount.Commands}");
            }
            else if (!ProcessingInstrResult.IsOk(firstLine, context)) // и второй варианты
                throw new FlagFileFormatViolationException(
                            $"Flag file {flagFile} format not matched to outgoing data count or processing result definitions");
        }
    }

}
