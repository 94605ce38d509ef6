/*
 * Unit tests for two ШТРИХ-М parsers. FlagFileQueryParser turns a flag file's text into a
 * FlagFileQuery: a query letter on the first line, then numbers or dates on the next lines, with a
 * number range followed by a date range combining into type cd. FileImportParser reads a
 * Windows-1251 goods file into a ShtrihMGoodsCatalog and reports each rejected line through an
 * IErrorLog, which the tests collect in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using App.GoodsUploading.Exchange.ShtrihM;
using Integrator.Services.Exchange;
using Integrator.Services.Exchange.ShtrihM.Models.Import;
using OneCIntegrator.Models.ShtrihM.Export;
using Xunit;

namespace Integrator.Tests
{
    public class FlagFileQueryParserTests
    {
        private static FlagFileQuery Parse(string text) => new FlagFileQueryParser().Parse(text);

        [Fact]
        public void EachKindIsRead()
        {
            // A blank first line reads as query n, and letters are read without regard to case.
            Assert.Equal(QueryType.n, Parse(" \r\n").Type);
            Assert.Equal(QueryType.n, Parse("N").Type);
            Assert.Equal(QueryType.all, Parse("ALL").Type);
            foreach (var (text, type) in new[] { ("t", QueryType.t), ("r", QueryType.r), ("s", QueryType.s), ("c", QueryType.c) })
            {
                // Empty fields are skipped, so '10;;20;30' gives 10 and 20.
                var query = Parse(text + "\r\n10;;20;30");
                Assert.Equal((type, 10, 20), (query.Type, query.Param1Int, query.Param2Int));
            }
        }

        [Fact]
        public void DatesAreReadWithAndWithoutTheTimeLineAndJoinANumberRange()
        {
            // Dates are day.month.year; without a time line they stay at midnight.
            var days = Parse("d\r\n01.12.2026;02.12.2026");
            Assert.Equal((QueryType.d, new DateTime(2026, 12, 1), new DateTime(2026, 12, 2)), (days.Type, days.Param1Date, days.Param2Date));

            // A third line adds times to the two dates in the same order.
            var times = Parse("d\r\n01.12.2026;02.12.2026\r\n08:00:00;18:30:15");
            Assert.Equal((new DateTime(2026, 12, 1, 8, 0, 0), new DateTime(2026, 12, 2, 18, 30, 15)), (times.Param1Date, times.Param2Date));

            // A 'c' range followed by a 'd' block yields type cd carrying both.
            var both = Parse("c\r\n5;7\r\nd\r\n01.12.2026;02.12.2026");
            Assert.Equal((QueryType.cd, 5, 7, new DateTime(2026, 12, 1), new DateTime(2026, 12, 2)),
                (both.Type, both.Param1Int, both.Param2Int, both.Param1Date, both.Param2Date));
        }

        /// <summary>
        /// Each case breaks one rule: unknown letter, missing or single-number parameters, a
        /// non-number, an impossible day, a time without seconds, an hour past 23.
        /// </summary>
        [Theory]
        [InlineData("x")]
        [InlineData("t")]
        [InlineData("t\r\n5")]
        [InlineData("s\r\na;5")]
        [InlineData("s\r\n5;b")]
        [InlineData("d\r\n32.12.2026;01.01.2027")]
        [InlineData("d\r\n01.12.2026;02.12.2026\r\n08:00")]
        [InlineData("c\r\n1;2\r\nd\r\n01.12.2026;02.12.2026\r\n25:00:00;08:00:00")]
        public void MalformedFlagFilesAreRefused(string text)
        {
            Assert.Throws<FlagFileFormatViolationException>(() => Parse(text));
        }
    }

    public class FileImportParserTests
    {
        /// <summary>
        /// Collects logged errors so the tests can check them in order.
        /// </summary>
        private class ListLog : IErrorLog
        {
            public readonly List<string> Lines = new List<string>();

            public void Log(string error) => Lines.Add(error);
        }

        /// <summary>
        /// Joins the lines with CRLF, encodes them in 1251 and parses them through a StreamReader,
        /// returning the catalog and the errors.
        /// </summary>
        private static (ShtrihMGoodsCatalog, List<string>) Parse(params string[] lines)
        {
            var encoding = Encoding.GetEncoding(1251);
            var log = new ListLog();
            using var reader = new StreamReader(new MemoryStream(encoding.GetBytes(string.Join("\r\n", lines))), encoding);
            return (new FileImportParser().Process(reader, log), log.Lines);
        }

        [Fact]
        public void HeaderIsChecked()
        {
            // Each bad header logs one error and no products are read, so the valid line after it
            // is ignored.
            foreach (var (lines, error) in new[]
                     {
                         (new[] { "#", "#" }, "Отчет должен начинаться с символа '##@@&&'"),
                         (new[] { "##@@&&", "@" }, "Отчет уже обработан"),
                         (new[] { "##@@&&", "x" }, "Ожидается символ @ или #")
                     })
            {
                var (catalog, log) = Parse(lines.Append("101;;Хлеб;;1;;;0;;;0;;;;;0;1").ToArray());
                Assert.Empty(catalog.Products);
                Assert.Contains(error, Assert.Single(log));
            }

            // Text after '##@@&&' on the first line becomes the catalog's Command.
            Assert.Equal("42", Parse("##@@&&42", "#").Item1.Command);
        }

        [Fact]
        public void ProductsUnitsAndAttributesNeedWhatTheyReferTo()
        {
            // The unit and attribute refer to 101, which is dropped; 101 names tax group 2, which
            // is absent, and 102 names group 1, whose tax is not defined, so only 103, with group
            // 0, is kept.
            var (catalog, log) = Parse("##@@&&1", "#",
                "#101;;Батон;Батон;1;;;;;2",
                "<goods_attr id=\"101\" attr_id=\"5\">x</goods_attr>",
                "*1;Группа;1;9",
                "101;;Хлеб;;1;;;0;;;2;;;;;0;1",
                "102;;Молоко;;1;;;0;;;1;;;;;0;1",
                "103;;Сыр;;1;;;0;;;0;;;;;0;1");

            Assert.Equal("103", Assert.Single(catalog.Products).Code);
            Assert.Collection(log,
                x => Assert.Contains("Не найден товар для единицы", x),
                x => Assert.Contains("Не найден товар для атрибута", x),
                x => Assert.Contains("Не найдена группа налогов для товара с кодом 101", x),
                x => Assert.Contains("Не найден налог для товара с кодом 102", x));
        }

        [Fact]
        public void AnEmptyPaymentSubjectTypeTakesItsDefault()
        {
            // Twelve more ';' put 'шт' in the unit field while the payment subject type is left
            // empty, and it becomes 1.
            var (catalog, log) = Parse("##@@&&1", "#", "104;;Чай;;1;;;0;;;0;;;;;0;1" + new string(';', 12) + "шт");

            var product = Assert.Single(catalog.Products);
            Assert.Equal((1, "шт"), (product.PaymentSubjectType, product.UnitOfMeasurement));
            Assert.Empty(log);
        }

        [Fact]
        public void UnparsableFieldsDropTheLine()
        {
            // Each line has one non-numeric field where a number is needed and is dropped with its
            // own error, in line order; only 103 is kept, without its unit.
            var (catalog, log) = Parse("##@@&&1", "#",
                "+x;НДС;НДС;20;1",
                "+1;НДС;НДС;двадцать;1",
                "*1;Группа;один;1",
                "101;;Хлеб;;дорого;;;0;;;0;;;;;0;1",
                "102;;Молоко;;1;;;0;;;один;;;;;0;1",
                "103;;Сыр;;1;;;0;;;0;;;;;0;1",
                "#103;;Кусок;;1;;;;;половина");

            Assert.Empty(catalog.Taxes);
            Assert.Empty(catalog.TaxGroups);
            Assert.Empty(Assert.Single(catalog.Products).Units);
            Assert.Collection(log,
                x => Assert.Contains("Не удалось разобрать код", x),
                x => Assert.Contains("Не удалось разобрать процентную ставку налога", x),
                x => Assert.Contains("Не удалось разобрать номер налога в группе", x),
                x => Assert.Contains("Не удалось разобрать цену", x),
                x => Assert.Contains("Не удалось разобрать группу налогов", x),
                x => Assert.Contains("Не удалось разобрать коэффициент", x));
        }
    }
}
