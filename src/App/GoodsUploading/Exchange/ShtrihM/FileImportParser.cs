/*
 * Reads a ShtrihM goods export text file into a ShtrihMGoodsCatalog and logs problems instead of
 * throwing them. Process first checks a two-line header: a start marker with an optional report
 * number, then a flag line. If the number is missing, it may take it from the file's tail. It then
 * sends each remaining line, by its first character, to a parser for products and groups, units,
 * tax groups, taxes or XML attributes. All parsers add to one catalog, and later lines look up
 * what earlier lines added, so tax groups and taxes must come before the products that use them,
 * and products before their units and attributes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using App.GoodsUploading.Exchange.ShtrihM;
using OneCIntegrator.Models.ShtrihM.Export;
using Integrator.Services.Exchange;
using Integrator.Utils;

namespace App.GoodsUploading.Exchange.ShtrihM
{
    /// <summary>
    /// Its only field is the read-only number format, so it carries no per-file state from one
    /// Process call to the next.
    /// </summary>
    public class FileImportParser
    {
        /// <summary>
        /// The first header line must begin with this marker, and whatever follows it, trimmed, is
        /// the report number; for example "##@@&amp;&amp;42" gives "42".
        /// </summary>
        private const string StartSequence = "##@@&&";
        /// <summary>
        /// The second header line must equal one of these two values exactly: "@" stops parsing as
        /// an already processed report, "#" lets it continue.
        /// </summary>
        private const string AlreadyProcessedReportSumbol = "@";
        private const string UnprocessedReportSumbol = "#";

        /// <summary>
        /// Numbers are parsed with '.' as the decimal point and no group separator whatever the
        /// machine's culture, so "1234.5" reads as 1234.5 even where the local culture uses a
        /// comma.
        /// </summary>
        private readonly NumberFormatInfo _numberFormat = new NumberFormatInfo
        {
            NumberDecimalSeparator = ".",
            CurrencyDecimalSeparator = ".",
            CurrencyGroupSeparator = string.Empty,
            NumberGroupSeparator = string.Empty
        };

        /// <summary>
        /// Lines are split on ';' with empty entries kept, so each field keeps its fixed position
        /// even when earlier values are blank.
        /// </summary>
        private static readonly string[] Separator = { ";" };

        /// <summary>
        /// On a bad header it returns an empty catalog with Command unset; on a bad data line it
        /// logs that line and goes on, returning whatever was parsed. The reader must start at the
        /// beginning of the file, and its base stream must be seekable when the header carries no
        /// report number, because Seek is called on it then.
        /// </summary>
        public ShtrihMGoodsCatalog Process(StreamReader stream, IErrorLog errorLog)
        {
            var log = new ShtrihErrorLog(errorLog);
            var result = new ShtrihMGoodsCatalog();

            // Первая строка
            int lineNumber = 0;
            var firstLine = stream.ReadLine();
            // Line numbers are 1-based and count every physical line read, blank ones included, so
            // logged numbers match the file.
            lineNumber++;

            // A null first line means the file is empty; it is logged with empty text.
            if (firstLine == null || !firstLine.StartsWith(StartSequence))
            {
                var message = $"Отчет должен начинаться с символа '{StartSequence}'";
                log.AddError(lineNumber, firstLine, message);
                return result;
            }

            // Определить номер отчета последней выгрузки
            string shtrihLastReportNumber = firstLine.Substring(StartSequence.Length).Trim();

            // Вторая строка
            var secondLine = stream.ReadLine();
            lineNumber++;

            // Returns the still empty catalog, so none of the goods of a report flagged "@" reach
            // the caller.
            if (secondLine == AlreadyProcessedReportSumbol)
            {
                // Отчет с данным номером уже обработан
                log.AddError(lineNumber, secondLine, "Отчет уже обработан");
                return result;
            }

            // Only "#" gets past this check; a missing second line (null) fails here as well.
            if (secondLine != UnprocessedReportSumbol && secondLine != AlreadyProcessedReportSumbol)
            {
                // Неизвестный формат
                var message = $"Ожидается символ {AlreadyProcessedReportSumbol} или {UnprocessedReportSumbol}";
                log.AddError(lineNumber, secondLine, message);
                return result;
            }

            // A header of just "##@@&&" falls back to the last non-empty line of the file; if the
            // tail yields no line, the number stays empty.
            if (shtrihLastReportNumber.IsNullOrEmpty())
            {
                // Попытка прочитать номер в конце файла
                shtrihLastReportNumber = ReadCommandAtEndOfFile(stream) ?? shtrihLastReportNumber;
            }

            // The command is set before any data line is read, so it is present even if every
            // later line fails.
            result.Command = shtrihLastReportNumber;

            // Остальные строки
            string remainingLine;
            // A line whose first character matches none of the branches below is skipped without
            // any log entry.
            while ((remainingLine = stream.ReadLine()) != null)
            {
                lineNumber++;

                // Пустая строка
                if (remainingLine.Length == 0)
                {
                    continue;
                }

                // Это товар
                // https://shtrihm.ru/Instructions/FP_protocol/Obmen_kassy_s_PC/[Doweloads]/ExportStockItemsToTXT.pdf
                if (char.IsLetterOrDigit(remainingLine, 0))
                {
                    // Each branch catches its own exceptions, so one bad line is logged with its
                    // number and the loop goes on with the next one.
                    try
                    {
                        ParseAsProduct(lineNumber, remainingLine, result, log);
                    }
                    catch (ReportLineFormatViolationException ex)
                    {
                        log.AddError(lineNumber, remainingLine, ex.Message, ex);
                    }
                    catch (ReportLineParsingException ex)
                    {
                        log.AddError(lineNumber, remainingLine, ex.Message, ex);
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is logged with a generic message and the full
                        // exception text.
                        log.AddError(lineNumber, remainingLine, "Неожиданная ошибка", ex);
                    }

                    continue;
                }

                // Это единица коэффициента
                // https://shtrihm.ru/Instructions/FP_protocol/Obmen_kassy_s_PC/[Doweloads]/ExportScaledUnitsToText.pdf
                if (remainingLine[0] == '#')
                {
                    try
                    {
                        // A unit attaches to a product already in the catalog, so its line must
                        // come after that product's line.
                        ParseAsProductUnit(lineNumber, remainingLine, result, log);
                    }
                    catch (ReportLineFormatViolationException ex)
                    {
                        log.AddError(lineNumber, remainingLine, ex.Message, ex);
                    }
                    catch (ReportLineParsingException ex)
                    {
                        log.AddError(lineNumber, remainingLine, ex.Message, ex);
                    }
                    catch (Exception ex)
                    {
                        log.AddError(lineNumber, remainingLine, "Неожиданная ошибка", ex);
                    }

                    continue;
                }

                // Это группа налога
                // https://shtrihm.ru/Instructions/FP_protocol/Obmen_kassy_s_PC/[Doweloads]/ExportTaxGroupToText.pdf
                if (remainingLine[0] == '*')
                {
                    try
                    {
                        // Tax groups and taxes are added as read; products parsed later check
                        // their tax group against them.
                        ParseAsTaxGroup(remainingLine, result);
                    }
                    catch (ReportLineFormatViolationException ex)
                    {
                        log.AddError(lineNumber, remainingLine, ex.Message, ex);
                    }
                    catch (ReportLineParsingException ex)
                    {
                        log.AddError(lineNumber, remainingLine, ex.Message, ex);
                    }
                    catch (Exception ex)
                    {
                        log.AddError(lineNumber, remainingLine, "Неожиданная ошибка", ex);
                    }

                    continue;
                }

                // Это налог
                // https://shtrihm.ru/Instructions/FP_protocol/Obmen_kassy_s_PC/[Doweloads]/ExportTaxToText.pdf
                if (remainingLine[0] == '+')
                {
                    try
                    {
                        ParseAsTax(remainingLine, result);
                    }
                    catch (ReportLineFormatViolationException ex)
                    {
                        log.AddError(lineNumber, remainingLine, ex.Message, ex);
                    }
                    catch (ReportLineParsingException ex)
                    {
                        log.AddError(lineNumber, remainingLine, ex.Message, ex);
                    }
                    catch (Exception ex)
                    {
                        log.AddError(lineNumber, remainingLine, "Неожиданная ошибка", ex);
                    }

                    continue;
                }

                // Это атрибут товара 
                if (remainingLine.StartsWith("<goods_attr", StringComparison.Ordinal))
                {
                    try
                    {
                        // Here every exception, including XML deserialization failures, is logged
                        // with the generic message.
                        ParseAsAttribute(remainingLine, result, lineNumber, log);
                    }
                    catch (Exception ex)
                    {
                        log.AddError(lineNumber, remainingLine, "Неожиданная ошибка", ex);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Reads at most the last 256 bytes of the base stream and returns its last non-empty line,
        /// or null when there is none. It then seeks back to the start and reads two lines to skip
        /// the header before Process continues with the third line. For example, a 1000-byte file
        /// is read from byte 744.
        /// </summary>
        private string ReadCommandAtEndOfFile(StreamReader stream)
        {
            const int tailSize = 256;

            // Math.Min keeps the backward seek inside short files: a 100-byte file seeks back by
            // 100 to its start instead of by 256.
            var seekTo = Math.Min(stream.BaseStream.Length, tailSize);
            stream.BaseStream.Seek(-seekTo, SeekOrigin.End);

            var lastNonEmptyLine = stream
                .ReadToEnd()
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .LastOrDefault();

            stream.BaseStream.Seek(0, SeekOrigin.Begin);
            stream.ReadLine();
            stream.ReadLine();

            return lastNonEmptyLine;
        }

        /// <summary>
        /// Writes each problem as one IErrorLog entry: the line number and raw text, then a dash
        /// and the message on the next line, then the exception text when one is given.
        /// </summary>
        private class ShtrihErrorLog
        {
            private readonly IErrorLog _log;

            public ShtrihErrorLog(IErrorLog log)
            {
                _log = log;
            }

            public void AddError(int lineNumber, string line, string message)
            {
                _log.Log($"{lineNumber}: {line}{Environment.NewLine} - {message}{Environment.NewLine}");
            }

            public void AddError(int lineNumber, string line, string message, Exception exc)
            {
                _log.Log($"{lineNumber}: {line}{Environment.NewLine} - {message}{Environment.NewLine}{exc}{Environment.NewLine}");
            }
        }

        /// <summary>
        /// Needs at least 17 fields. A field 16 equal to "0" makes the line a group, and any other
        /// value makes it a product. A product is added only when HasMatchingTax accepts it;
        /// otherwise it is logged and dropped.
        /// </summary>
        private void ParseAsProduct(int lineNumber, string line, ShtrihMGoodsCatalog catalog, ShtrihErrorLog log)
        {
            string[] parts = line.Split(Separator, StringSplitOptions.None);

            if (parts.Length < 17)
            {
                throw new ReportLineFormatViolationException($"Некорректное количество атрибутов, ожидает {17}, прочитано {parts.Length}");
            }

            if (parts[16] == "0") // Группа
            {
                ShtrihMProductGroup group = ParseProductGroup(parts);  
                catalog.AddGroup(group);
            }
            else // Товар
            {
                ShtrihMProduct product = ParseProduct(parts);

                if (HasMatchingTax(product, catalog, log, lineNumber, line))
                {
                    catalog.AddProduct(product);
                }
            }
        }

        /// <summary>
        /// Builds a product from fixed field positions. An empty price, remainder or section
        /// becomes null, while a malformed value there, or a missing or malformed tax group, throws
        /// ReportLineParsingException. Fields 6, 9, 12 to 14 and 16 are not read, nor are later
        /// ones other than 25, 27 and 28.
        /// </summary>
        private ShtrihMProduct ParseProduct(string[] parts)
        {
            if (parts.Length < 16)
            {
                throw new ReportLineFormatViolationException($"Некорректное количество атрибутов, ожидает {16}, прочитано {parts.Length}");
            }

            // https://shtrihm.ru/Instructions/FP_protocol/Obmen_kassy_s_PC/[Doweloads]/ExportStockItemsToTXT.pdf

            // barCode string [0]
            // Штрихкод товара.
            var code = parts[0].Trim();

            // barCode string [1]
            // Штрихкод товара.
            var barcode = parts[1].Trim();

            // Наименование строка [2]
            // Наименование товара.
            var name = parts[2].Trim();

            // Описание для печати строка [3]
            // Описание товара, будет печататься на кассовом чеке.
            var nameForPrinting = parts[3].Trim();

            // Цена числовой [4]
            // Цена товара.
            decimal? price = null;
            // An empty price stays null rather than 0, so a missing price can be told apart from a
            // zero one.
            if (parts[4].IsNotNullNorEmpty())
            {
                if (!decimal.TryParse(parts[4], NumberStyles.Any, _numberFormat, out var dPrice))
                {
                    throw new ReportLineParsingException("Не удалось разобрать цену");
                }

                price = dPrice;
            }

            // Остаток на складе числовой [5]
            // Остаток на складе.
            decimal? reminder = null;
            if (parts[5].IsNotNullNorEmpty())
            {
                if (!decimal.TryParse(parts[5], NumberStyles.Any, _numberFormat, out var dReminder))
                {
                    throw new ReportLineParsingException("Не удалось разобрать остаток");
                }

                reminder = dReminder;
            }

            // Весовой логический [6] обязательно
            // Если весовой, поставить : “;”, если штучный, то : “+” (параметр устарел - игнорируется). Вместо этого параметра нужно использовать коэффициент единицы измерения.

            // Дробный количество в кассе логический [7] обязательно
            // Возможно использовать дробное количество в кассе.
            var fractionalQuantity = parts[7] == "1";

            // Секция числовой [8]
            // Секция, на которой продается товар. Если больше 16 - игнорируется ККМ.
            ushort? section = null;
            // The section must fit in ushort (0–65535); "-1" or "70000" throws, while values above
            // 16 are kept as read.
            if (parts[8].IsNotNullNorEmpty())
            {
                if (!ushort.TryParse(parts[8], out var uSection))
                {
                    throw new ReportLineParsingException("Не удалось разобрать секцию");
                }

                section = uSection;
            }

            // Код товара строка [9]
            // Код товара в поле «barCode»
            // Игнорируется

            // Группа налогов числовой [10] обязательно
            // Код группы налогов, прикрепленной к товару.
            if (!ushort.TryParse(parts[10], out ushort taxGroup))
            {
                // An empty field 10 fails too, since the tax group is required.
                throw new ReportLineParsingException("Не удалось разобрать группу налогов");
            }

            // Артикул строка. [11]
            // Для идентификации товара обычно используют код,ШТРИХКОД или Reminder поле, артикул необходим для случаев,
            // когда на кассе используют коды и склад ведут по артикулам, или разделяют товары одной категории по этому полю
            var article = parts[11];

            // weight числовой [12]
            // Вес товара в килограммах, если вес более 30 кг или отрицательный – игнорируется.

            // groupCode числовой. [13]
            // ККМ не учитывает этого параметра.

            // parentGroup строка [15]
            // Код родительской группы(обязательно).
            var parentGroup = parts[15];

            // Признак предмета расчета БЗ 42 с III числовой [25]
            // Признак предмета расчета (подробности читайте в документации на Систему-7).
            byte paymentSubjectType = 1;
            // Fields 25, 27 and 28 are optional; short lines, or an empty field 25, fall back to 1
            // for payment subject type and empty strings for mark type and unit.
            if (parts.Length >= 26 && parts[25].IsNotNullNorEmpty())
            {
                // A non-numeric value or one outside 0–255, such as "300", fails byte.TryParse and
                // throws.
                if (!byte.TryParse(parts[25], out paymentSubjectType))
                {
                    throw new ReportLineParsingException("Не удалось разобрать признак предмета расчета");
                }
            }

            // Тип товара, подлежащего обязательной маркировке строка [27]
            var markType = string.Empty;
            if (parts.Length >= 28)
            {
                markType = parts[27];
            }

            // Единица измерения строка [28]
            var unitOfMeasurement = string.Empty;
            if (parts.Length >= 29)
            {
                unitOfMeasurement = parts[28];
            }

            // An empty barcode, and an empty or "0" article, become null. Code and names are
            // trimmed, but article and parent group keep their raw text, spaces included.
            return new ShtrihMProduct
            {
                Code = code,
                Barcode = string.IsNullOrEmpty(barcode) ? null : barcode,
                Name = name,
                NameForPrinting = nameForPrinting,
                Price = price,
                FractionalQuantity = fractionalQuantity,
                Section = section,
                TaxGroup = taxGroup,
                Article = string.IsNullOrEmpty(article) || article == "0" ? null : article,
                ParentGroup = parentGroup,
                PaymentSubjectType = paymentSubjectType,
                Reminder = reminder,
                MarkType = markType,
                UnitOfMeasurement = unitOfMeasurement
            };
        }

        /// <summary>
        /// Tax group 0 is accepted without a lookup. Otherwise the product's tax group must match
        /// the Code of a tax group parsed earlier, and that group's TaxCode must match the Code of
        /// a parsed tax; when codes repeat, the first match wins. For example, TaxGroup 2 needs an
        /// earlier "*2;...;1;3" line and then an earlier "+3;..." line. On failure it logs the line
        /// and returns false, so the product is not added.
        /// </summary>
        private bool HasMatchingTax(ShtrihMProduct product, ShtrihMGoodsCatalog result, ShtrihErrorLog log, int lineNumber, string line)
        {
            if (product.TaxGroup == 0)
            {
                return true;
            }

            var matchingGroup = result.TaxGroups.FirstOrDefault(x => x.Code == product.TaxGroup);
            if (matchingGroup == null)
            {
                log.AddError(lineNumber, line, "Не найдена группа налогов для товара с кодом " + product.Code);
                return false;
            }

            var matchingTax = result.Taxes.FirstOrDefault(x => x.Code == matchingGroup.TaxCode);
            if (matchingTax == null)
            {
                log.AddError(lineNumber, line, "Не найден налог для товара с кодом " + product.Code);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads only the code, name and parent; a trimmed parent of "" or "0" becomes null.
        /// </summary>
        private static ShtrihMProductGroup ParseProductGroup(string[] parts)
        {
            // ExportStockItemsGroupsToText - ЭкспортТоваров

            // barCode string [0]
            // Код группы. Для товаров в текст. файле, их код группы должен соответствовать номерам групп.См.также Единица измерения(unitName).
            var code = parts[0].Trim();

            // Наименование строка [2]
            // Имя группы в ККМ.
            var name = parts[2].Trim();

            // Код родительской группы(обязательно) строка [15]
            // Код родительской группы.
            var parentGroup = parts[15].Trim();

            return new ShtrihMProductGroup
            {
                Code = code,
                Name = name,
                ParentGroup = string.IsNullOrEmpty(parentGroup) || parentGroup == "0" ? null : parentGroup
            };
        }

        /// <summary>
        /// Needs at least 10 fields. The unit's code is field 0 without its '#', and it must find a
        /// product in the catalog through GetProductOrNull: "#123;..." looks up "123". Otherwise
        /// the line is logged and the unit dropped.
        /// </summary>
        private void ParseAsProductUnit(int lineNumber, string line, ShtrihMGoodsCatalog catalog, ShtrihErrorLog log)
        {
            string[] parts = line.Split(Separator, StringSplitOptions.None);

            if (parts.Length < 10)
            {
                throw new ReportLineFormatViolationException($"Некорректное количество атрибутов, ожидает {10}, прочитано {parts.Length}");
            }

            ShtrihMProductUnit unit = ParseProductUnit(parts);

            ShtrihMProduct matchingProduct = catalog.GetProductOrNull(unit.Code);
            if (matchingProduct == null)
            {
                log.AddError(lineNumber, line, "Не найден товар для единицы");
                return;
            }

            matchingProduct.Add(unit);
        }

        /// <summary>
        /// Unlike on product lines, price and coefficient are required here, so an empty field 4 or
        /// 9 throws ReportLineParsingException. Fields 5 to 8 are not read.
        /// </summary>
        private ShtrihMProductUnit ParseProductUnit(string[] parts)
        {
            // https://shtrihm.ru/Instructions/FP_protocol/Obmen_kassy_s_PC/[Doweloads]/ExportScaledUnitsToText.pdf

            // 0 #(Символ номер) А Обязательно
            // Признак того, что в текстовом файле описывается единичка(#).
            // Если его нет, то ККМ никак не выделяет эту строку и анализирует ее как строку описывающую товар.
            var code = parts[0].Substring(1).Trim();

            // 1 barCode (Кодированное значений) Символы(0x00 – 0xFF) Штрих код единицы.
            var barcode = parts[1].Trim();

            // 2 Наименование Символы
            // Не используется.
            var name = parts[2].Trim();

            // 3 Описание для печати Символы Описание, будет печататься на кассовом чеке.
            var nameForPrinting = parts[3].Trim();

            // 4 Цена Знак “минус” + [0-9] +[разделитель + 0-9]
            // Не используется.
            if (!decimal.TryParse(parts[4], NumberStyles.Any, _numberFormat, out var price))
            {
                throw new ReportLineParsingException("Не удалось разобрать цену");
            }

            // 9 Коэффициент (Количество) Знак “минус” + [0-9] +[разделитель + 0-9]
            // Не используется.
            if (!decimal.TryParse(parts[9], NumberStyles.Any, _numberFormat, out var quantity))
            {
                throw new ReportLineParsingException("Не удалось разобрать коэффициент");
            }

            return new ShtrihMProductUnit
            {
                Code = code,
                Barcode = barcode,
                Name = name,
                NameForPrinting = nameForPrinting,
                Price = price,
                Quantity = quantity
            };
        }

        /// <summary>
        /// Needs at least 4 fields; each parsed group is appended, even when its code repeats an
        /// earlier one.
        /// </summary>
        private void ParseAsTaxGroup(string line, ShtrihMGoodsCatalog catalog)
        {
            string[] parts = line.Split(Separator, StringSplitOptions.None);

            if (parts.Length < 4)
            {
                throw new ReportLineFormatViolationException($"Некорректное количество атрибутов, ожидает {4}, прочитано {parts.Length}");
            }

            ShtrihMTaxGroup taxGroup = ParseTaxGroup(parts);
            catalog.TaxGroups.Add(taxGroup);
        }

        /// <summary>
        /// Field 0 without its leading '*' is the group code, field 2 the tax's number in the group
        /// and field 3 the tax code that products resolve through. For example, "*2;Basic;1;3"
        /// gives Code 2, TaxIndex 1 and TaxCode 3; any field that is not an integer throws.
        /// </summary>
        private ShtrihMTaxGroup ParseTaxGroup(string[] parts)
        {
            if (!int.TryParse(parts[0].Substring(1), NumberStyles.Any, _numberFormat, out var code))
            {
                throw new ReportLineParsingException("Не удалось разобрать код");
            }

            var name = parts[1].Trim();

            if (!int.TryParse(parts[2], NumberStyles.Any, _numberFormat, out var index))
            {
                throw new ReportLineParsingException("Не удалось разобрать номер налога в группе");
            }

            if (!int.TryParse(parts[3], NumberStyles.Any, _numberFormat, out var taxCode))
            {
                throw new ReportLineParsingException("Не удалось разобрать код налога");
            }

            return new ShtrihMTaxGroup
            {
                Code = code,
                Name = name,
                TaxIndex = index,
                TaxCode = taxCode
            };
        }

        /// <summary>
        /// Needs at least 5 fields. Taxes are appended in file order, so HasMatchingTax finds only
        /// taxes from earlier lines.
        /// </summary>
        private void ParseAsTax(string line, ShtrihMGoodsCatalog catalog)
        {
            string[] parts = line.Split(Separator, StringSplitOptions.None);

            if (parts.Length < 5)
            {
                throw new ReportLineFormatViolationException($"Некорректное количество атрибутов, ожидает {5}, прочитано {parts.Length}");
            }

            ShtrihMTax tax = ParseTax(parts);
            catalog.Taxes.Add(tax);
        }

        /// <summary>
        /// For example, "+3;VAT;VAT;20.00;1" gives Code 3, Rate 20.00 and Index 1. The rate is read
        /// with the '.' decimal format, and any number that cannot be parsed throws.
        /// </summary>
        private ShtrihMTax ParseTax(string[] parts)
        {
            if (!int.TryParse(parts[0].Substring(1), NumberStyles.Any, _numberFormat, out var code))
            {
                throw new ReportLineParsingException("Не удалось разобрать код");
            }

            var name = parts[1].Trim();

            var nameForPrinting = parts[2].Trim();

            if (!decimal.TryParse(parts[3], NumberStyles.Any, _numberFormat, out var rate))
            {
                throw new ReportLineParsingException("Не удалось разобрать процентную ставку налога");
            }

            if (!int.TryParse(parts[4], NumberStyles.Any, _numberFormat, out var index))
            {
                throw new ReportLineParsingException("Не удалось разобрать номер налога в ККМ");
            }

            return new ShtrihMTax
            {
                Code = code,
                Name = name,
                NameForPrinting = nameForPrinting,
                Rate = rate,
                Index = index
            };
        }

        /// <summary>
        /// The whole line is deserialized as one goods_attr element, so the element must be
        /// complete on a single line. Its id is looked up with GetProductOrNull, the same lookup
        /// units use; if no product is found, the line is logged and the attribute dropped.
        /// </summary>
        private void ParseAsAttribute(string line, ShtrihMGoodsCatalog result, int lineNumber, ShtrihErrorLog log)
        {
            ProductAttribute attribute = XmlSerializer.XmlDeserialize<ProductAttribute>(line);
            ShtrihMProduct matchingProduct = result.GetProductOrNull(attribute.Id);
            if (matchingProduct == null)
            {
                log.AddError(lineNumber, line, $"Не найден товар для атрибута");
                return;
            }

            matchingProduct.Add(attribute);
        }
    }
}
