/*
 * Runs the 1С exchange jobs end to end against a local server that TestFolder starts over a
 * scratch folder and a storage database. Imports are offered by writing JSON files under the
 * server's kkmoffline folder. ServerToDbJob pulls them into OneCImport rows, and DbToOneCJob
 * writes those rows into the 1С report file. OneCExport rows go out through DbToServerJob and land
 * under received/kkmoffline. Each test lets TestFolder.RunUntil drive a job until a log or
 * database condition holds, then checks rows, files and saved settings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Integrator.Services.Exchange.OneC.DbToOneC;
using Integrator.Services.Exchange.OneC.DbToServer;
using Integrator.Services.Exchange.OneC.Models.Import;
using Integrator.Services.Exchange.OneC.ServerToDb;
using Integrator.Settings;
using Integrator.Storage;
using Integrator.Utils;
using Xunit;

namespace Integrator.Tests
{
    /// <summary>
    /// The 1С jobs, each built as SyncingViewModel builds it.
    /// </summary>
    public class OneCJobsTests
    {
        /// <summary>
        /// Fixed ids, so each test can tell which offered import became which row.
        /// </summary>
        private static readonly Guid First = Guid.Parse("11111111-1111-1111-1111-111111111111");
        private static readonly Guid Second = Guid.Parse("22222222-2222-2222-2222-222222222222");

        /// <summary>
        /// Builds an import for one device with serial-derived FN number; each opening date becomes
        /// a sale report whose shift number counts from 1 in argument order, so Report("K1", a, b)
        /// gives shifts 1 and 2.
        /// </summary>
        internal static ImportData Report(string serial, params string[] openingDates) => new ImportData
        {
            KKTSerialNumber = serial,
            FNSerialNumber = "FN-" + serial,
            SaleReports = openingDates.Select((d, i) => new ImportDataSaleReport { ShiftNumber = (uint)i + 1, OpeningDate = d }).ToArray()
        };

        /// <summary>
        /// Offers an import by writing it, with its id and creation time, as &lt;id&gt;.json in the
        /// server's kkmoffline folder; CreateDirectory does nothing when the folder exists, so
        /// offers can share it.
        /// </summary>
        private static void OfferImport(TestFolder folder, Guid id, string createdAt, ImportData data)
        {
            Directory.CreateDirectory(Path.Combine(folder.ServerData, "kkmoffline"));
            File.WriteAllText(Path.Combine(folder.ServerData, "kkmoffline", id + ".json"),
                JsonSerializer.JsonSerialize(new { Id = id, CreatedAt = DateTimeOffset.Parse(createdAt), Data = data }));
        }

        [Fact]
        public async Task DbToServerPostsUnsentExportsAndMarksThemSent()
        {
            using var folder = new TestFolder();
            await folder.StartServer();
            // Two exports with distinct bodies, so each received file can be matched to its row by
            // Guid.
            var rows = new[] { "{\"N\":1}", "{\"N\":2}" }.Select(d => new OneCExport { Guid = Guid.NewGuid(), CreatedAt = DateTime.Now, Data = d }).ToArray();
            folder.Storage.Db.InsertAll(rows);

            // Stops once both rows are marked sent; the server then holds each body unchanged as
            // received/kkmoffline/<Guid>.json.
            await TestFolder.RunUntil(new DbToServerJob(folder.AppSettings, folder.Login, folder.Storage),
                _ => folder.Storage.Db.Table<OneCExport>().Count(x => x.IsSent) == 2);

            foreach (var row in rows)
                Assert.Equal(row.Data, File.ReadAllText(Path.Combine(folder.ServerData, "received", "kkmoffline", row.Guid + ".json")));
            Assert.All(folder.Storage.Db.Table<OneCExport>().ToList(), x => Assert.NotNull(x.SentAt));
        }

        [Fact]
        public async Task DbToServerKeepsExportsUnsentAndTellsWhyWhenTheServerRefuses()
        {
            using var folder = new TestFolder();
            await folder.StartServer();
            folder.Storage.Db.Insert(new OneCExport { Guid = Guid.NewGuid(), CreatedAt = DateTime.Now, Data = "{}" });

            // With a key the server refuses, the job logs a line starting with '!' naming an
            // authorization failure, and the run stops on that first error line.
            var log = await TestFolder.RunUntil(new DbToServerJob(folder.AppSettings, new LoginSettings(1, "unknown"), folder.Storage),
                l => l.Any(x => x.StartsWith("!")));
            Assert.Contains("!Ошибка отправки 1С данных на сервер: ошибка авторизации", log);

            // A path the server does not serve gives 404, which the log reports with status and
            // reason.
            var wrongPath = new ApplicationSettings { ApiUrl = folder.AppSettings.ApiUrl + "wrong/" };
            log = await TestFolder.RunUntil(new DbToServerJob(wrongPath, folder.Login, folder.Storage), l => l.Any(x => x.StartsWith("!")));
            Assert.Contains("!Ошибка отправки 1С данных на сервер: 404, Not Found", log);

            // Neither failure marks the export sent, so it stays queued for a later pass.
            Assert.False(folder.Storage.Db.Table<OneCExport>().Single().IsSent);
        }

        [Fact]
        public async Task DbToServerMarksExportsTheServerRejectsSoNewerOnesGoOut()
        {
            using var folder = new TestFolder();
            await folder.StartServer();
            // The stand-in answers 400 to a body that is no JSON object.
            folder.Storage.Db.InsertAll(Enumerable.Range(0, 5).Select(_ => new OneCExport { Guid = Guid.NewGuid(), CreatedAt = DateTime.Now, Data = "[]" }));
            // Inserted after the five rejected exports, so it is only reached once the job gets
            // past them.
            var newer = new OneCExport { Guid = Guid.NewGuid(), CreatedAt = DateTime.Now, Data = "{}" };
            folder.Storage.Db.Insert(newer);

            // The first run waits for five '!Отправка' error lines, one per rejected export.
            await TestFolder.RunUntil(new DbToServerJob(folder.AppSettings, folder.Login, folder.Storage), l => l.Count(x => x.StartsWith("!Отправка")) == 5);
            // A fresh job over the same database must then send the newer export.
            await TestFolder.RunUntil(new DbToServerJob(folder.AppSettings, folder.Login, folder.Storage), _ => folder.Storage.Db.Find<OneCExport>(newer.Id).IsSent);

            Assert.True(File.Exists(Path.Combine(folder.ServerData, "received", "kkmoffline", newer.Guid + ".json")));
        }

        /// <summary>
        /// The AppSettingsManager over the folder's settings file is where the job saves settings
        /// back, as the clear-once test checks.
        /// </summary>
        private static ServerToDbJob ServerToDb(TestFolder folder, IntegrationSettings settings) =>
            new ServerToDbJob(folder.AppSettings, folder.Login, settings, folder.Storage, new AppSettingsManager(folder.File("settings")));

        /// <summary>
        /// Runs ServerToDbJob until the condition holds over the OneCImport rows ordered by Id.
        /// </summary>
        private static Task RunUntilRows(TestFolder folder, IntegrationSettings settings, Func<OneCImport[], bool> condition) =>
            TestFolder.RunUntil(ServerToDb(folder, settings), _ => condition(folder.Storage.Db.Table<OneCImport>().OrderBy(x => x.Id).ToArray()));

        [Fact]
        public async Task ServerToDbStoresOneImportAPassInOrder()
        {
            using var folder = new TestFolder();
            await folder.StartServer();
            // Second is offered first but created later, so the first stored row must still be
            // First.
            OfferImport(folder, Second, "2026-12-02T10:00:00+00:00", Report("K2", "2026-12-02T09:00:00"));
            OfferImport(folder, First, "2026-12-01T10:00:00+00:00", Report("K1", "2026-12-01T09:00:00"));

            // Stops as soon as any row exists, so the single row checked next is the first one
            // stored.
            await RunUntilRows(folder, new IntegrationSettings(), rows => rows.Length > 0);
            var row = Assert.Single(folder.Storage.Db.Table<OneCImport>().ToList());
            Assert.Equal(First, row.Guid);
            Assert.False(row.IsSent);
            // The row holds the import serialized as XML and is not yet sent, which is the state
            // DbToOneCJob picks rows up in.
            Assert.Equal("K1", XmlSerializer.XmlDeserialize<ImportData>(row.Data).KKTSerialNumber);

            // A further run adds Second after First, keeping the creation order.
            await RunUntilRows(folder, new IntegrationSettings(), rows => rows.Length > 1);
            Assert.Equal(new[] { First, Second }, folder.Storage.Db.Table<OneCImport>().OrderBy(x => x.Id).Select(x => x.Guid));
        }

        [Fact]
        public async Task ServerToDbClearsStoredImportsOnceWhenAsked()
        {
            using var folder = new TestFolder();
            await folder.StartServer();
            OfferImport(folder, First, "2026-12-01T10:00:00+00:00", Report("K1", "2026-12-01T09:00:00"));
            // A row that must be removed by the clear before First is stored.
            folder.Storage.Db.Insert(new OneCImport { Guid = Guid.NewGuid(), Data = "old" });
            var settings = new IntegrationSettings { ShouldClearStoredImportData = true };

            await RunUntilRows(folder, settings, rows => rows.Any(x => x.Guid == First));

            Assert.Equal(First, folder.Storage.Db.Table<OneCImport>().Single().Guid);
            // The job saves the flag back as false into the settings file, so the clear happens
            // only once.
            Assert.False(new AppSettingsManager(folder.File("settings")).LoadOrNull<IntegrationSettings>().ShouldClearStoredImportData);
        }

        [Fact]
        public async Task ServerToDbStartsFromTheServersInitialImport()
        {
            using var folder = new TestFolder();
            await folder.StartServer();
            OfferImport(folder, First, "2026-11-01T10:00:00+00:00", Report("K1", "2026-11-01T09:00:00"));
            OfferImport(folder, Second, "2026-12-02T10:00:00+00:00", Report("K2", "2026-12-02T09:00:00"));
            // The start date falls between the two imports; only Second, created after it, is
            // stored.
            var settings = new IntegrationSettings { InitialLoadDate = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc) };

            await RunUntilRows(folder, settings, rows => rows.Length > 0);

            Assert.Equal(Second, folder.Storage.Db.Table<OneCImport>().Single().Guid);
        }

        /// <summary>
        /// Settings for DbToOneCJob: the report goes to 'report' in the test folder in protocol
        /// 4.0, and sale reports opened before the start date are left out.
        /// </summary>
        private static IntegrationSettings DbToOneCSettings(TestFolder folder) => new IntegrationSettings
        {
            FolderPath = folder.Path,
            ImportFileName = "report",
            ProtocolVersion = OneCProtocolVersion.V40,
            InitialLoadDate = new DateTime(2026, 12, 1)
        };

        [Fact]
        public async Task ImportFromTheServerIsWrittenIntoTheReportFileWithItsExciseStamps()
        {
            using var folder = new TestFolder();
            await folder.StartServer();
            var settings = DbToOneCSettings(folder);
            // The stamp includes a control character and must come through XML writing unchanged.
            const string stamp = "0104600000000001215\u001Dabc";
            // Two sale reports, the first opened before the start date and the second after it.
            var data = Report("K1", "2026-11-30T09:00:00", "2026-12-01T09:00:00");
            data.SaleReports[1].Checks = new[] { new ImportDataSaleReportCheck { Goods = new[] { new ImportDataSaleReportCheckGood { Code = "1", ExciseStamps = new[] { stamp } } } } };
            OfferImport(folder, First, "2026-12-01T10:00:00+00:00", data);

            await RunUntilRows(folder, settings, rows => rows.Length > 0);
            // Runs until a line starting with 'Данные о смене' or any '!' error line is logged.
            var log = await TestFolder.RunUntil(new DbToOneCJob(settings, folder.Storage), l => l.Any(x => x.StartsWith("Данные о смене") || x.StartsWith("!")));

            Assert.DoesNotContain(log, x => x.StartsWith("!"));
            var path = folder.File(settings.GetImportFileName());
            var text = File.ReadAllText(path, Encoding.UTF8);
            // The file carries format 4000 and the 4.0 namespace, and the device serial K1 does
            // not appear in it.
            Assert.Contains("FormatVersion=\"4000\"", text);
            Assert.Contains("http://www.1c.ru/EquipmentService/4.0.0.0", text);
            Assert.DoesNotContain("K1", text);
            // SetXmlns with V31 is applied to the text before it is read back as ImportData.
            var written = XmlSerializer.XmlDeserialize<ImportData>(ImportData.SetXmlns(text, OneCProtocolVersion.V31));
            // Only the sale report opened after the start date is written.
            var report = Assert.Single(written.SaleReports);
            Assert.Equal("2026-12-01T09:00:00", report.OpeningDate);
            Assert.Equal(stamp, report.Checks.Single().Goods.Single().ExciseStamps.Single());
            // Writing the report file sets SentAt on the import row.
            Assert.NotNull(folder.Storage.Db.Table<OneCImport>().Single().SentAt);
        }

        [Fact]
        public async Task DbToOneCLeavesAnUnprocessedReportFileAlone()
        {
            using var folder = new TestFolder();
            var settings = DbToOneCSettings(folder);
            // A report file is already present before the job starts.
            File.WriteAllText(folder.File("report.xml"), "<ImportData />");
            folder.Storage.Db.Insert(new OneCImport { Guid = First, Data = XmlSerializer.XmlSerialize(Report("K1", "2026-12-01T09:00:00")) });

            // The condition never holds, so the run lasts the 1.5 seconds given.
            await TestFolder.RunUntil(new DbToOneCJob(settings, folder.Storage), _ => false, seconds: 1.5);

            // The existing file keeps its text and the import stays unsent.
            Assert.Equal("<ImportData />", File.ReadAllText(folder.File("report.xml")));
            Assert.False(folder.Storage.Db.Table<OneCImport>().Single().IsSent);
        }
    }
}
