/*
 * Callbacks that report an import's start (file count, total progress, file name, full or
 * partial), per-file progress, product counts, errors and completion.
 */
namespace Integrator.Services.Exchange.OneC.OneCToDb
{
    interface IImportProgress
    {
        void ImportDone();

        void ImportProgress(int fileNumber, long progress, string fileName);

        void ImportStarted(int filesCount, long totalProgress, string fileName, bool isFullImport);

        void ProductImported(int count);

        void ProductUpdated(int count);

        void ProductDeleted(int count);

        void Error();

        void ImportType(bool isFullImport);
    }
}
