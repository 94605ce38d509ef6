/*
 * Turns the text of a flag file into a FlagFileQuery. The first line picks the query kind and is
 * compared case-insensitively; empty text or an empty first line means n. The kinds all and n take
 * no arguments; t, r, s and c read a line of two integers; d reads a line of two dates with an
 * optional line of two times. A c block may be followed by a d block, and the two are merged into
 * one cd query. Anything else, or a malformed argument line, throws
 * FlagFileFormatViolationException.
 */
using System;
using System.Globalization;
using System.IO;

namespace Integrator.Services.Exchange.ShtrihM.Models.Import
{
    public class FlagFileQueryParser
    {
        public FlagFileQuery Parse(string query)
        {
            if (string.IsNullOrWhiteSpace(query))
                return new FlagFileQuery(QueryType.n);

            StringReader reader = new StringReader(query);

            // The first line is not trimmed, so a keyword with surrounding spaces matches nothing
            // and reaches the final throw.
            string firstLine = reader.ReadLine();
            if (string.IsNullOrWhiteSpace(firstLine))
                return new FlagFileQuery(QueryType.n);

            if (firstLine.Equals("all", StringComparison.OrdinalIgnoreCase))
                return new FlagFileQuery(QueryType.all);

            if (firstLine.Equals("n", StringComparison.OrdinalIgnoreCase))
                return new FlagFileQuery(QueryType.n);

            if (firstLine.Equals("t", StringComparison.OrdinalIgnoreCase))
                return ParseTwoInts(reader, QueryType.t);

            if (firstLine.Equals("r", StringComparison.OrdinalIgnoreCase))
                return ParseTwoInts(reader, QueryType.r);

            if (firstLine.Equals("s", StringComparison.OrdinalIgnoreCase))
                return ParseTwoInts(reader, QueryType.s);

            if (firstLine.Equals("c", StringComparison.OrdinalIgnoreCase))
            {
                FlagFileQuery numberQuery = ParseTwoInts(reader, QueryType.c);

                // сцепим с датами
                string dateOrNull = reader.ReadLine();
                // Only a line equal to d continues the block; any other line after the number pair
                // is ignored and the plain c query is returned.
                if (dateOrNull == null || !dateOrNull.Equals("d", StringComparison.OrdinalIgnoreCase))
                    // только по номерам документов
                    return numberQuery;

                FlagFileQuery dateQuery = ParseTwoDates(reader);
                // Example: the lines c, 1;10, d followed by a date pair give a cd query for
                // document numbers 1 to 10, with the date bounds taken from the parsed d result.
                return new FlagFileQuery(QueryType.cd, numberQuery.Param1Int, numberQuery.Param2Int, dateQuery.Param1Date, dateQuery.Param2Date);
            }

            if (firstLine.Equals("d", StringComparison.OrdinalIgnoreCase))
                return ParseTwoDates(reader);

            throw new FlagFileFormatViolationException("Неизвестное содержимое файла-флага");
        }

        private static FlagFileQuery ParseTwoInts(StringReader reader, QueryType type)
        {
            // парсим вторую строку с парой чисел
            string secondLine = reader.ReadLine();
            if (secondLine == null)
                throw new FlagFileFormatViolationException("Отсутствует вторая строка в блоке");

            // Empty pieces are dropped and extra ones ignored, so 5;;7;9 parses as 5 and 7. The
            // two values are not checked for order.
            string[] parts = secondLine.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                throw new FlagFileFormatViolationException("Вторая строка блока не содержит два значения разделенных ; '" + secondLine + "'");

            // int.TryParse uses the current culture and rejects values outside the int range.
            if (!int.TryParse(parts[0], out int int1))
                throw new FlagFileFormatViolationException("Не удалось разобрать первое значение в строке " + secondLine);
            if (!int.TryParse(parts[1], out int int2))
                throw new FlagFileFormatViolationException("Не удалось разобрать второе значение в строке " + secondLine);

            return new FlagFileQuery(type, int1, int2);
        }

        private static FlagFileQuery ParseTwoDates(StringReader reader)
        {
            string secondLine = reader.ReadLine();
            if (secondLine == null)
                throw new FlagFileFormatViolationException("Отсутствует вторая строка в блоке");

            string[] parts = secondLine.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
                throw new FlagFileFormatViolationException("Вторая строка блока не содержит два значения разделенных ; '" + secondLine + "'");

            // в следующей строчке может быть время
            // если его нет - оставим только полночь
            string thirdLine = reader.ReadLine();
            // Null means the text ended after the date line. A blank third line is not null and
            // fails the time check below.
            if (thirdLine == null)
            {
                // файл-флаг содержит только дату
                if (!DateTime.TryParseExact(parts[0], "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime date1))
                    throw new FlagFileFormatViolationException("Не удалось разобрать первое значение в строке " + secondLine);
                if (!DateTime.TryParseExact(parts[1], "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime date2))
                    throw new FlagFileFormatViolationException("Не удалось разобрать второе значение в строке " + secondLine);

                return new FlagFileQuery(QueryType.d, date1.Date, date2.Date);
            }

            // Times pair with dates by position: the first time goes with the first date and the
            // second with the second.
            string[] timeParts = thirdLine.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            if (timeParts.Length < 2)
                throw new FlagFileFormatViolationException("Третья строка блока не содержит два значения разделенных ;");

            // Date and time are joined with a space and parsed together as local time, so an
            // invalid time such as 25:00:00 makes the whole value fail.
            if (!DateTime.TryParseExact(parts[0] + " " + timeParts[0], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime dateTime1))
                throw new FlagFileFormatViolationException("Не удалось разобрать первое значение в строке " + secondLine);
            if (!DateTime.TryParseExact(parts[1] + " " + timeParts[1], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTime dateTime2))
                throw new FlagFileFormatViolationException("Не удалось разобрать второе значение в строке " + secondLine);

            // Always returns type d; the c branch above rebuilds it as cd when needed.
            return new FlagFileQuery(QueryType.d, dateTime1, dateTime2);
        }
    }
}
