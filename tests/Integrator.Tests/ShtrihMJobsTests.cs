/*
 * Tests the ШТРИХ-М exchange jobs on Windows-1251 files in a test folder and against a local
 * server. ShtrihMToDbJob parses a goods file into a ShtrihMExport catalog row, and
 * ShtrihMDbToServerJob posts exports to received/shtrih. ServerToShtrihMDbJob pulls transactions
 * from shtrih/transactions.json into ShtrihMImport rows, and DbToShtrihMJob writes those rows into
 * per-device .rep reports, keeping progress in ShtrihMCursor rows. Each test drives a job through
 * TestFolder.RunUntil until a file, row or log condition holds.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Integrator.Services.Exchange.ShtrihM.DbToServer;
using Integrator.Services.Exchange.ShtrihM.DbToShtrihM;
using Integrator.Services.Exchange.ShtrihM.ServerToDb;
using Integrator.Services.Exchange.ShtrihM.ShtrihMToDb;
using Integrator.Settings;
using Integrator.Storage;
using Integrator.Utils;
using OneCIntegrator.Models.ShtrihM;
using OneCIntegrator.Models.ShtrihM.Export;
using Xunit;

namespace Integrator.Tests
{
    /// <summary>
    /// The ШТРИХ-М jobs, each built as SyncingViewModel builds it, on Windows-1251 files.
    /// </summary>
    public class ShtrihMJobsTests
    {
        /// <summary>
        /// Code page 1251, available once ModuleInit has registered the code pages provider.
        /// </summary>
        private static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);

        [Fact]
        public async Task GoodsFileBecomesOneRowAndIsMarkedProcessed()
        {
            using var folder = new TestFolder();
            // The job takes its file and flag paths from the ShtrihM section of these settings.
            var settings = new IntegrationSettings { ShtrihM = { ExportFilePath = folder.File("goods.spr"), ExportFlagFilePath = folder.File("goods.flz") } };
            File.WriteAllText(settings.ShtrihM.ExportFilePath, string.Join("\r\n",
                "##@@&&", "#",
                "+1;НДС 20%;НДС;20;1",
                "*1;Товары с НДС;1;1",
                "10;;Продукты;;;;;;;;0;;;;;0;0",
                "101;4600000000001;Хлеб;Хлеб белый;45.50;10;;0;1;;1;A-1;;;;10;1",
                "102;;Молоко;Молоко;89;;;1;;;0;;;;;10;1",
                "#101;4600000000002;Батон;Батон;45.50;;;;;2",
                "<goods_attr id=\"101\" attr_id=\"5\">местный</goods_attr>",
                "103;;Сыр",
                ""), Cp1251);
            // The flag file marks the goods file as ready; the run ends when the job has removed
            // it.
            File.WriteAllText(settings.ShtrihM.ExportFlagFilePath, "");

            await TestFolder.RunUntil(new ShtrihMToDbJob(new ShtrihMExchangeSettings
            {
                ImportFilePath = settings.ShtrihM.ExportFilePath,
                FlagFilePath = settings.ShtrihM.ExportFlagFilePath
            }, folder.Storage), _ => !File.Exists(settings.ShtrihM.ExportFlagFilePath));

            // One export row whose JSON catalog holds Хлеб and Молоко in file order.
            var catalog = JsonSerializer.JsonDeserialize<ShtrihMGoodsCatalog>(Assert.Single(folder.Storage.Db.Table<ShtrihMExport>().ToList()).Data);
            Assert.Equal(new[] { "Хлеб", "Молоко" }, catalog.Products.Select(x => x.Name));
            // The unit and the attribute are attached to product 101.
            Assert.Equal("Батон", Assert.Single(catalog.Products[0].Units).Name);
            Assert.Equal("местный", catalog.Products[0].Attributes["5"]);
            // The second line is rewritten from '#' to '@', marking the file as processed.
            Assert.Equal("@", File.ReadAllLines(settings.ShtrihM.ExportFilePath, Cp1251)[1]);
            // The truncated line is copied into goods.err.
            Assert.Contains("103;;Сыр", File.ReadAllText(folder.File("goods.err"), Cp1251));
        }

        [Fact]
        public async Task DbToServerPostsUnsentExportsAndMarksThemSent()
        {
            using var folder = new TestFolder();
            await folder.StartServer();
            // Two exports with distinct bodies, so each received file can be matched by Guid.
            var rows = new[] { "{\"N\":1}", "{\"N\":2}" }.Select(d => new ShtrihMExport { Guid = Guid.NewGuid(), CreatedAt = DateTime.Now, Data = d }).ToArray();
            folder.Storage.Db.InsertAll(rows);

            // Stops once both are sent; each body is stored under received/shtrih by Guid.
            await TestFolder.RunUntil(new ShtrihMDbToServerJob(folder.AppSettings, folder.Login, folder.Storage),
                _ => folder.Storage.Db.Table<ShtrihMExport>().Count(x => x.IsSent) == 2);

            foreach (var row in rows)
                Assert.Equal(row.Data, File.ReadAllText(Path.Combine(folder.ServerData, "received", "shtrih", row.Guid + ".json")));
        }

        [Fact]
        public async Task DbToServerMarksExportsTheServerRejectsSoNewerOnesGoOut()
        {
            using var folder = new TestFolder();
            await folder.StartServer();
            // The stand-in answers 400 to a body that is no JSON object.
            folder.Storage.Db.InsertAll(Enumerable.Range(0, 5).Select(_ => new ShtrihMExport { Guid = Guid.NewGuid(), CreatedAt = DateTime.Now, Data = "[]" }));
            // Inserted after the five refused exports, so it is only reached once the job gets
            // past them.
            var newer = new ShtrihMExport { Guid = Guid.NewGuid(), CreatedAt = DateTime.Now, Data = "{}" };
            folder.Storage.Db.Insert(newer);

            // The first run waits for five '!Отправка' error lines, one per refused export.
            await TestFolder.RunUntil(new ShtrihMDbToServerJob(folder.AppSettings, folder.Login, folder.Storage), l => l.Count(x => x.StartsWith("!Отправка")) == 5);
            // A fresh job must then get the newer export through.
            await TestFolder.RunUntil(new ShtrihMDbToServerJob(folder.AppSettings, folder.Login, folder.Storage), _ => folder.Storage.Db.Find<ShtrihMExport>(newer.Id).IsSent);

            Assert.True(File.Exists(Path.Combine(folder.ServerData, "received", "shtrih", newer.Guid + ".json")));
        }

        /// <summary>
        /// A device 5 transaction whose transaction id is 1000 plus its id, so Transaction(1) has
        /// 1001.
        /// </summary>
        private static ShtrihMImportTransaction Transaction(long id, string date) => new ShtrihMImportTransaction
        {
            Id = id, DeviceNumber = "5", TransactionId = 1000 + id, DateTime = DateTimeOffset.Parse(date), Type = 11, DocumentNumber = id
        };

        private static void OfferTransactions(TestFolder folder, params ShtrihMImportTransaction[] transactions)
        {
            Directory.CreateDirectory(Path.Combine(folder.ServerData, "shtrih"));
            // Each call replaces the whole list the server offers.
            File.WriteAllText(Path.Combine(folder.ServerData, "shtrih", "transactions.json"), JsonSerializer.JsonSerialize(transactions));
        }

        /// <summary>
        /// Runs ServerToShtrihMDbJob until the stored ShtrihMImport ids meet the condition, or
        /// stops early on any '!' error line so a failure ends the run.
        /// </summary>
        private static Task<System.Collections.Generic.List<string>> RunServerToDb(TestFolder folder, IntegrationSettings settings, Func<long[], bool> condition) =>
            TestFolder.RunUntil(new ServerToShtrihMDbJob(folder.AppSettings, folder.Login, settings, folder.Storage, new AppSettingsManager(folder.File("settings"))),
                log => condition(folder.Storage.Db.Table<ShtrihMImport>().OrderBy(x => x.Id).ToArray().Select(x => x.Id).ToArray()) || log.Any(x => x.StartsWith("!")));

        [Fact]
        public async Task ServerToDbStoresTransactionsAndThenOnlyNewerOnes()
        {
            using var folder = new TestFolder();
            await folder.StartServer();
            // 1С's own start date plays no part in this exchange.
            var settings = new IntegrationSettings { InitialLoadDate = new DateTime(2030, 1, 1) };
            OfferTransactions(folder, Transaction(1, "2026-12-01T10:00:00+00:00"), Transaction(2, "2026-12-01T11:00:00+00:00"));

            // The job logs the count it loaded, and rows keep the server's ids.
            var log = await RunServerToDb(folder, settings, ids => ids.Length == 2);
            Assert.Contains(log, x => x.StartsWith("Загружено 2 транзакций"));
            Assert.Equal(1001, folder.Storage.Db.Find<ShtrihMImport>(1L).TransactionId);

            // The server now offers the two stored transactions plus a third; the pass adds only
            // the third and logs no error.
            OfferTransactions(folder, Transaction(1, "2026-12-01T10:00:00+00:00"), Transaction(2, "2026-12-01T11:00:00+00:00"), Transaction(3, "2026-12-02T10:00:00+00:00"));
            log = await RunServerToDb(folder, settings, ids => ids.Length == 3);
            Assert.DoesNotContain(log, x => x.StartsWith("!"));
            Assert.Equal(new long[] { 1, 2, 3 }, folder.Storage.Db.Table<ShtrihMImport>().OrderBy(x => x.Id).ToArray().Select(x => x.Id));
        }

        [Fact]
        public async Task ServerToDbClearsStoredTransactionsOnceWhenAsked()
        {
            using var folder = new TestFolder();
            await folder.StartServer();
            // A stored row that the clear must remove.
            folder.Storage.Db.Insert(new ShtrihMImport { Id = 9, DeviceNumber = "5" });
            OfferTransactions(folder, Transaction(1, "2026-12-01T10:00:00+00:00"));
            var settings = new IntegrationSettings { ShtrihM = { ShouldClearStoredImportData = true } };

            await RunServerToDb(folder, settings, ids => ids.SequenceEqual(new long[] { 1 }));

            Assert.Equal(1, folder.Storage.Db.Table<ShtrihMImport>().Single().Id);
            // The flag is saved back as false, so clearing happens once.
            Assert.False(new AppSettingsManager(folder.File("settings")).LoadOrNull<IntegrationSettings>().ShtrihM.ShouldClearStoredImportData);
        }

        [Fact]
        public async Task ServerToDbStartsFromTheServersInitialId()
        {
            using var folder = new TestFolder();
            await folder.StartServer();
            OfferTransactions(folder, Transaction(1, "2026-11-01T10:00:00+00:00"), Transaction(2, "2026-12-02T10:00:00+00:00"));
            // The start date falls between the two transactions; only id 2, after it, is stored.
            var settings = new IntegrationSettings { ShtrihM = { InitialLoadDate = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc) } };

            await RunServerToDb(folder, settings, ids => ids.Length > 0);

            Assert.Equal(2, folder.Storage.Db.Table<ShtrihMImport>().Single().Id);
        }

        /// <summary>
        /// A stored transaction; Line(id) is the report line it is expected to become.
        /// </summary>
        private static ShtrihMImport Stored(long id, string device = "5") => new ShtrihMImport
        {
            Id = id, DeviceNumber = device, TransactionId = 1000 + id, DateTime = new DateTime(2026, 12, 1, 10, 0, 0), Type = 11,
            PosNumber = 1, DocumentNumber = id, CashierCode = 3, Field8 = "x", Field9 = 2, Field10 = 1.5m, Field12 = 1.5m
        };

        /// <summary>
        /// Fields joined by ';': transaction id, date, time, type, pos number, document number,
        /// cashier code, then Field8 to Field12, where Field11, never set, shows as 0.
        /// </summary>
        private static string Line(long id) => $"{1000 + id};01.12.26;10:00:00;11;1;{id};3;x;2;1.5;0;1.5;";

        /// <summary>
        /// Runs DbToShtrihMJob in the given mode, with reports written into the test folder.
        /// </summary>
        private static Task<System.Collections.Generic.List<string>> RunDbToShtrihM(TestFolder folder, int mode, Func<System.Collections.Generic.List<string>, bool> condition) =>
            TestFolder.RunUntil(new DbToShtrihMJob(new IntegrationSettings { ShtrihM = { ImportMode = mode, ImportFolderPath = folder.Path } }.ShtrihM, folder.Storage), condition);

        [Fact]
        public async Task FlagFileQueriesAreAnsweredInTheDevicesReport()
        {
            using var folder = new TestFolder();
            folder.Storage.Db.InsertAll(new[] { Stored(1), Stored(2), Stored(3, "6") });
            // Device 5 asks with query 'n'.
            File.WriteAllText(folder.File("5.flr"), "n", Cp1251);
            // A range that matches nothing is answered with an empty report.
            File.WriteAllText(folder.File("7.flr"), "c\r\n1;4", Cp1251);

            // Each flag file is deleted once answered, which ends the run.
            await RunDbToShtrihM(folder, ShtrihExchangeModes.OnFlagFile, _ => !File.Exists(folder.File("5.flr")) && !File.Exists(folder.File("7.flr")));
            // Device 5's report holds '#', '0', report id 1, then its two transactions; device 6's
            // row is left out.
            Assert.Equal(new[] { "#", "0", "1", Line(1), Line(2) }, File.ReadAllLines(folder.File("5.rep"), Cp1251));
            Assert.False(File.Exists(folder.File("7.flr")));
            Assert.Equal(new[] { "#", "0", "1" }, File.ReadAllLines(folder.File("7.rep"), Cp1251));
            var cursor = folder.Storage.Db.Find<ShtrihMCursor>("5");
            // Device 5's cursor keeps the last transaction written, 2, and report id 1.
            Assert.Equal((2L, 1), (cursor.LastTransactionId, cursor.LastReportId));

            // A new row for device 5; the next 'n' query appends Line(4) to the same report.
            folder.Storage.Db.Insert(Stored(4));
            File.WriteAllText(folder.File("5.flr"), "n", Cp1251);
            await RunDbToShtrihM(folder, ShtrihExchangeModes.OnFlagFile, _ => !File.Exists(folder.File("5.flr")));
            Assert.Equal(new[] { "#", "0", "1", Line(1), Line(2), Line(4) }, File.ReadAllLines(folder.File("5.rep"), Cp1251));

            // With 5.rep still present, the range query cannot be written: the job logs an error,
            // keeps the flag file and leaves the report at six lines.
            File.WriteAllText(folder.File("5.flr"), "c\r\n1;4", Cp1251);
            var log = await RunDbToShtrihM(folder, ShtrihExchangeModes.OnFlagFile, l => l.Any(x => x.StartsWith("!")));
            Assert.Contains("!Ошибка выгрузки данных для 1С: Невозможно записать запрошенные транзакции, файл отчета существует", log);
            Assert.True(File.Exists(folder.File("5.flr")));
            Assert.Equal(6, File.ReadAllLines(folder.File("5.rep"), Cp1251).Length);
        }

        [Fact]
        public async Task NewTransactionsGoToOneReportADeviceUnderOneCursor()
        {
            using var folder = new TestFolder();
            // Device 5 owns rows 1 and 3, device 6 row 2 and, later, row 4.
            folder.Storage.Db.InsertAll(new[] { Stored(1), Stored(2, "6"), Stored(3) });
            // The pass that logs a written group runs to its end before Stop returns.
            Func<System.Collections.Generic.List<string>, bool> written = l => l.Any(x => x.StartsWith("Выгружено") || x.StartsWith("!"));

            await RunDbToShtrihM(folder, ShtrihExchangeModes.OnDataAvailable, written);
            // Added between the runs; the second run appends it to 6.rep.
            folder.Storage.Db.Insert(Stored(4, "6"));
            await RunDbToShtrihM(folder, ShtrihExchangeModes.OnDataAvailable, written);

            // Each device gets one report; device 6's carries report id 2.
            Assert.Equal(new[] { "#", "0", "1", Line(1), Line(3) }, File.ReadAllLines(folder.File("5.rep"), Cp1251));
            Assert.Equal(new[] { "#", "0", "2", Line(2), Line(4) }, File.ReadAllLines(folder.File("6.rep"), Cp1251));
            // One cursor covers every device in this mode and ends at the highest id written, 4.
            Assert.Equal(4, Assert.Single(folder.Storage.Db.Table<ShtrihMCursor>().ToList()).LastTransactionId);
        }
    }
}
