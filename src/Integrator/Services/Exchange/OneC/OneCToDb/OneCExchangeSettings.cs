namespace Integrator.Services.Exchange.OneC.OneCToDb
{
    /// <summary>
    /// The goods export may come under either name, with or without the extension.
    /// </summary>
    public class OneCExchangeSettings
    {
        public string FolderPath { get; set; }

        public string FileGoodsName { get; set; }

        public string FileGoodsName2 { get; set; }
    }
}
