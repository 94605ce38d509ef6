/*
 * Runs OneCToDbJob over a goods export file placed in the test folder and checks what one pass
 * does. A valid file becomes one OneCExport row holding the goods as JSON and is rewritten as
 * processed, while a broken file leaves an error file and no row. A file that already carries a
 * Processed mark is left as it is. Each run lasts until the job logs that its pass is done.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Integrator.Services.Exchange.OneC.Models.Export;
using Integrator.Services.Exchange.OneC.OneCToDb;
using Integrator.Settings;
using Integrator.Storage;
using Integrator.Utils;
using Xunit;

namespace Integrator.Tests
{
    public class OneCToDbJobTests
    {
        private const string GoodsXml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<ExportData xmlns=""http://www.1c.ru/EquipmentService/3.0.0.5"" FormatVersion=""3005"">
  <Settings CompanyName=""ООО Ромашка"" INN=""7700000000"" />
  <PriceList>
    <Units><Unit Code=""796"" Name=""шт"" UUID=""u1"" /></Units>
    <Goods>
      <Good Code=""1"" Name=""Хлеб"" Price=""45.50"" UUID=""g1"" UnitUUID=""u1""><Barcodes><Barcode>4600000000001</Barcode></Barcodes></Good>
      <Good Code=""2"" Name=""Молоко"" Price=""89"" UUID=""g2"" UnitUUID=""u1"" />
    </Goods>
  </PriceList>
</ExportData>";

        // Logged once a pass has imported, rewritten and closed the files it found.
        private const string PassDone = "Загрузка 1C данных завершена";

        // Built as SyncingViewModel builds it.
        private static OneCToDbJob CreateJob(TestFolder folder)
        {
            // The tests write both goods.xml and a plain goods file, and the job picks up each
            // name.
            var settings = new IntegrationSettings { FolderPath = folder.Path, ExportFileName = "goods" };
            return new OneCToDbJob(new OneCExchangeSettings
            {
                FolderPath = settings.FolderPath,
                FileGoodsName = settings.GetExportFileName(),
                FileGoodsName2 = settings.GetExportFileName2()
            }, new FileImporterImpl(folder.Storage));
        }

        [Fact]
        public async Task ExportFileBecomesOneRowAndIsMarkedProcessed()
        {
            using var folder = new TestFolder();
            File.WriteAllText(folder.File("goods.xml"), GoodsXml);

            await TestFolder.RunUntil(CreateJob(folder), log => log.Contains(PassDone));

            var row = Assert.Single(folder.Storage.Db.Table<OneCExport>().ToList());
            Assert.False(row.IsSent);
            var data = JsonSerializer.JsonDeserialize<ExportData>(row.Data);
            // The goods keep their order in the JSON row.
            Assert.Equal(new[] { "Хлеб", "Молоко" }, data.PriceList.Goods.Select(x => x.Name));
            Assert.Equal("4600000000001", data.PriceList.Goods[0].Barcodes[0].Value);
            // The rewritten file keeps the format version but no longer holds the goods.
            var processed = File.ReadAllText(folder.File("goods.xml"));
            Assert.Contains("FormatVersion=\"3005\"", processed);
            Assert.DoesNotContain("Хлеб", processed);
        }

        [Fact]
        public async Task BrokenXmlLeavesNoRowAndAnErrorFile()
        {
            using var folder = new TestFolder();
            // Cut before <Goods>, the XML has unclosed elements and cannot be parsed.
            var broken = GoodsXml.Substring(0, GoodsXml.IndexOf("<Goods>"));
            File.WriteAllText(folder.File("goods"), broken);

            await TestFolder.RunUntil(CreateJob(folder), log => log.Contains(PassDone));

            Assert.Empty(folder.Storage.Db.Table<OneCExport>().ToList());
            // The error goes to _goods.err beside the file, and the broken file is not rewritten.
            Assert.Contains("Нарушена структура xml-документа", File.ReadAllText(folder.File("_goods.err")));
            Assert.Equal(broken, File.ReadAllText(folder.File("goods")));
        }

        [Fact]
        public async Task ProcessedFileIsLeftAsItIsWithNoRow()
        {
            using var folder = new TestFolder();
            // A Processed attribute marks the file as already imported.
            var processed = GoodsXml.Replace("FormatVersion=", "Processed=\"2026-12-01T10:00:00\" FormatVersion=");
            File.WriteAllText(folder.File("goods.xml"), processed);

            await TestFolder.RunUntil(CreateJob(folder), log => log.Contains(PassDone));

            Assert.Equal(processed, File.ReadAllText(folder.File("goods.xml")));
            Assert.Empty(folder.Storage.Db.Table<OneCExport>().ToList());
            // The skipped file still gets an error file, starting with the load's start message.
            Assert.StartsWith("Начало загрузки", File.ReadAllText(folder.File("_goods.err")));
        }
    }
}
