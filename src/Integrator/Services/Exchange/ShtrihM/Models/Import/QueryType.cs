namespace Integrator.Services.Exchange.ShtrihM.Models.Import
{
    /// <summary>
    /// Query kinds for the ШТРИХ-М exchange; the names are used as they stand.
    /// </summary>
    public enum QueryType
    {
        all = 0, // все транзакции устройства
        n = 1, // новые транзакции устройства, после курсора
        r = 2, // интервал закрытий смен/отчетов
        t = 3, // транзакции с id в диапазоне
        d = 4, // транзакции с датой документа в диапазоне
        c = 5, // транзакции с номером документа в диапазоне
        s = 6, // транзакции с номером смены в диапазоне
        cd = 7, // транзакции с номером документа и датой в указанных диапазонах
    }
}
