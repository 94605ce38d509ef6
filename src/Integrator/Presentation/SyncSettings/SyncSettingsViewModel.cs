/*
 * Backs the sync settings screen. The constructor copies the stored IntegrationSettings into
 * observable fields. Two change handlers keep the 1C and ShtrihM sections, and the ShtrihM import
 * fields, shown or collapsed to match the chosen exchange type and import mode. Commands pick
 * folders or files, cancel, or save. Save checks the 1C fields, compares both load dates with the
 * stored ones to set the clear-data flags, writes a new IntegrationSettings and switches to the
 * working view.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Integrator.Infrastructure;
using Integrator.Presentation.Login;
using Integrator.Services.Exchange.OneC.Models.Import;
using Integrator.Settings;

namespace Integrator.Presentation.SyncSettings
{
    public class SyncSettingsViewModel
    {
        private readonly IAppShell _appShell;
        private readonly AppSettingsManager _settingsManager;
        private readonly AppController _appController;

        /// <summary>
        /// The item ids are the ExchangeTypes constants that OnExportTypeChanged and SaveImpl
        /// compare SelectedExportType against.
        /// </summary>
        public ObservableCollection<ComboBoxItemModel> ExchangeTypes { get; }

        public Observable<int> SelectedExportType { get; }

        public ObservableCollection<ComboBoxItemModel> ProtocolVersions { get; }

        public Observable<int> SelectedProtocolVersion { get; }

        public Observable<string> FolderPath { get; }

        public Observable<string> ImportFileName { get; }

        public Observable<string> ExportFileName { get; }

        public Observable<string> ShtrihExportFilePath { get; }

        public Observable<string> ShtrihExportFlagFilePath { get; }

        public ObservableCollection<ComboBoxItemModel> ShtrihImportModes { get; }

        public Observable<int> ShtrihImportMode { get; }

        public Observable<string> ShtrihImportFolderPath { get; }

        public Observable<Visibility> OneCVisible { get; }

        public Observable<Visibility> ShtrihVisible { get; }
        
        public Observable<Visibility> ShtrihImportFolderVisible { get; }
        
        public Observable<Visibility> ShtrihImportFilePathVisible { get; }

        /// <summary>
        /// Decides whether InitialLoadDate is saved; when false, Save stores null whatever date the
        /// picker shows.
        /// </summary>
        public Observable<bool> SetInitialLoadDate { get; }

        public Observable<DateTime> InitialLoadDate { get; }

        public Observable<bool> ShtrihSetInitialLoadDate { get; }

        public Observable<DateTime> ShtrihInitialLoadDate { get; }
        
        public Observable<bool> WriteDeviceDataToReport { get; }

        public SyncSettingsViewModel(IAppShell appShell, AppSettingsManager settingsManager, AppController appController)
        {
            _appShell = appShell;
            _settingsManager = settingsManager;
            _appController = appController;

            var settings = _settingsManager.LoadOrDefault<IntegrationSettings>();

            SelectedExportType = new Observable<int>(settings.ExchangeType);

            ExchangeTypes = new ObservableCollection<ComboBoxItemModel>
            {
                new(Integrator.Settings.ExchangeTypes.OneC, "1С:Офлайн оборудование"),
                new(Integrator.Settings.ExchangeTypes.ShtrihM, "ШТРИХ-М:ККМ Офлайн")
            };            

            SelectedProtocolVersion = new Observable<int>((int)settings.ProtocolVersion);

            // There is one item per OneCProtocolVersion member, with the member's number as id and
            // its Description as text; for example, V31 becomes (3001, "3.1").
            // SelectedProtocolVersion holds the same number as an int, so SaveImpl casts it
            // straight back to the enum.
            ProtocolVersions = new ObservableCollection<ComboBoxItemModel>(Enum.GetValues(typeof(OneCProtocolVersion)).OfType<OneCProtocolVersion>().Select(x => new ComboBoxItemModel((ushort)x, x.GetDescription())).ToArray());

            // The checkbox starts ticked only when a date was stored.
            SetInitialLoadDate = new Observable<bool>(settings.InitialLoadDate != null);

            // With no stored date the picker shows 30 days before now; that date is saved only if
            // the user then ticks SetInitialLoadDate.
            InitialLoadDate = new Observable<DateTime>(settings.InitialLoadDate ?? DateTime.Now.AddDays(-30));

            WriteDeviceDataToReport = new Observable<bool>(settings.WriteDeviceDataToReport);
            
            // Works like the 1C pair above, but reads from the nested ShtrihM settings, and Save
            // writes it back there.
            ShtrihSetInitialLoadDate = new Observable<bool>(settings.ShtrihM.InitialLoadDate != null);
            
            ShtrihInitialLoadDate = new Observable<DateTime>(settings.ShtrihM.InitialLoadDate ?? DateTime.Now.AddDays(-30));

            FolderPath = new Observable<string>(settings.FolderPath);

            ExportFileName = new Observable<string>(settings.ExportFileName);

            ImportFileName = new Observable<string>(settings.ImportFileName);

            ShtrihExportFilePath = new Observable<string>(settings.ShtrihM.ExportFilePath);

            ShtrihExportFlagFilePath = new Observable<string>(settings.ShtrihM.ExportFlagFilePath);

            ShtrihImportMode = new Observable<int>(settings.ShtrihM.ImportMode);

            ShtrihImportModes = new ObservableCollection<ComboBoxItemModel>
            {
                new(ShtrihExchangeModes.OnFlagFile, "По файлу флагу"),
                new(ShtrihExchangeModes.OnDataAvailable, "При получении новых данных")
            };

            ShtrihImportFolderPath = new Observable<string>(settings.ShtrihM.ImportFolderPath);

            // Both sections start collapsed; the calls at the end of the constructor set their
            // real state.
            OneCVisible = new Observable<Visibility>(Visibility.Collapsed);

            ShtrihVisible = new Observable<Visibility>(Visibility.Collapsed);

            SelectedExportType.PropertyChanged += (o, e) => OnExportTypeChanged();

            // These must exist before OnShtrihImportModeChanged runs at the end of the
            // constructor, because it writes to them.
            ShtrihImportFolderVisible = new Observable<Visibility>(Visibility.Collapsed);

            ShtrihImportFilePathVisible = new Observable<Visibility>(Visibility.Collapsed);

            ShtrihImportMode.PropertyChanged += (o, e) => OnShtrihImportModeChanged();

            // The handlers fire only on later changes, so they are run once here. Without these
            // calls, every section and ShtrihM field would stay collapsed until the user changed a
            // selection.
            OnExportTypeChanged();

            OnShtrihImportModeChanged();
        }

        /// <summary>
        /// Exactly one section is shown: ShtrihM shows its own section, and any other value, even
        /// an unknown one, shows the 1C section.
        /// </summary>
        private void OnExportTypeChanged()
        {
            OneCVisible.Value = SelectedExportType.Value != Integrator.Settings.ExchangeTypes.ShtrihM ? Visibility.Visible : Visibility.Collapsed;

            ShtrihVisible.Value = SelectedExportType.Value == Integrator.Settings.ExchangeTypes.ShtrihM ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The folder field shows for any import mode except OnFlagFile. The file-path field shows
        /// only for OnDataAvailable.
        /// </summary>
        private void OnShtrihImportModeChanged()
        {
            ShtrihImportFolderVisible.Value = ShtrihImportMode.Value != ShtrihExchangeModes.OnFlagFile ? Visibility.Visible : Visibility.Collapsed;

            ShtrihImportFilePathVisible.Value = ShtrihImportMode.Value == ShtrihExchangeModes.OnDataAvailable ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Each read returns a new command; CancelImpl also goes through this property to log out.
        /// </summary>
        public ICommand Logout
        {
            get { return new LogoutCommand(_settingsManager, _appController); }
        }

        public ICommand ChooseFolder
        {
            get { return new DelegatingCommand(ChooseFolderImpl); }
        }

        /// <summary>
        /// The path changes only when the dialog returns true, which FolderOpenDialog does only on
        /// OK; cancelling keeps the old value.
        /// </summary>
        private void ChooseFolderImpl()
        {
            var openFolderDialog = new FolderOpenDialog
                                   {
                                       Title = "Укажите путь к папке синхронизации"
                                   };

            if (openFolderDialog.ShowDialog())
            {
                FolderPath.Value = openFolderDialog.FolderPath;
            }
        }

        public ICommand ShtrihMChooseImportFolder
        {
            get { return new DelegatingCommand(ShtrihMChooseImportFolderImpl); }
        }

        private void ShtrihMChooseImportFolderImpl()
        {
            var openFolderDialog = new FolderOpenDialog
            {
                Title = "Укажите путь к папке для выгрузки отчетов"
            };

            if (openFolderDialog.ShowDialog())
            {
                ShtrihImportFolderPath.Value = openFolderDialog.FolderPath;
            }
        }

        public ICommand ShtrihChooseExportFile
        {
            get { return new DelegatingCommand(ShtrihChooseExportFileImpl); }
        }

        /// <summary>
        /// Only a true ShowDialog result overwrites ShtrihExportFilePath; otherwise the previous
        /// path stays.
        /// </summary>
        private void ShtrihChooseExportFileImpl()
        {
            var fileDialog = new SaveFileDialog
            {
                Title = "Укажите путь к файлу справочника",
                Filter = "Файл справочника (*.spr)|*.spr|Все файлы (*.*)|*.*"
            };

            if (fileDialog.ShowDialog())
            {
                ShtrihExportFilePath.Value = fileDialog.FileName;
            }
        }

        public ICommand ShtrihChooseExportFlagFile
        {
            get { return new DelegatingCommand(ShtrihChooseExportFlagFileImpl); }
        }

        private void ShtrihChooseExportFlagFileImpl()
        {
            var fileDialog = new SaveFileDialog
            {
                Title = "Укажите путь к файлу-флагу загрузки",
                Filter = "Файл-флаг (*.flz)|*.flz|Все файлы (*.*)|*.*"
            };

            if (fileDialog.ShowDialog())
            {
                ShtrihExportFlagFilePath.Value = fileDialog.FileName;
            }
        }

        public ICommand Cancel
        {
            get { return new DelegatingCommand(CancelImpl); }
        }

        /// <summary>
        /// When no IntegrationSettings are stored yet, cancelling logs out through the Logout
        /// command instead of opening the working view.
        /// </summary>
        private void CancelImpl()
        {
            if (IsConfigured())
            {
                _appController.ShowWorkingView();
            }
            else
            {
                Logout.Execute(null);
            }
        }

        /// <summary>
        /// Counts as configured when LoadOrNull finds stored IntegrationSettings; the values inside
        /// are not checked.
        /// </summary>
        private bool IsConfigured()
        {
            var integrationSettings = _settingsManager.LoadOrNull<IntegrationSettings>();
            return integrationSettings != null;
        }

        public ICommand Save
        {
            get { return new DelegatingCommand(SaveImpl); }
        }

        /// <summary>
        /// Nothing is written if the check fails. The ShtrihM paths are not checked, so they can be
        /// saved empty.
        /// </summary>
        private void SaveImpl()
        {
            // The 1C fields are required only when the 1C exchange is selected.
            if (SelectedExportType.Value != Integrator.Settings.ExchangeTypes.ShtrihM
                && (string.IsNullOrEmpty(FolderPath.Value) || string.IsNullOrEmpty(ImportFileName.Value) || string.IsNullOrEmpty(ExportFileName.Value)))
            {
                // The user gets a notice and stays on the screen with their edits kept.
                _appShell.Notify("Заполните все поля");
                return;
            }
            
            // The stored settings are read only to compare their load dates with the new ones.
            var previousSettings = _settingsManager.LoadOrDefault<IntegrationSettings>();

            // Observable<bool> is used directly as a condition, so it converts to bool implicitly;
            // an unticked box gives null whatever the picker holds.
            var initialLoadDate = SetInitialLoadDate ? (DateTime?)InitialLoadDate.Value : null;
            // Any change sets the flag, including setting or clearing the date. For example, null
            // before and null now gives false; null before and a date now gives true; the same
            // date kept gives false.
            var clearData = previousSettings.InitialLoadDate != initialLoadDate;

            var shtrihInitialLoadDate = ShtrihSetInitialLoadDate ? (DateTime?)ShtrihInitialLoadDate.Value : null;
            var shtrihClearData = previousSettings.ShtrihM.InitialLoadDate != shtrihInitialLoadDate;

            // A new object replaces the stored one, so any property not assigned here keeps the
            // new object's default. The Observable fields are assigned through their implicit
            // conversion to the wrapped value.
            var settings = new IntegrationSettings
            {
                WriteDeviceDataToReport = WriteDeviceDataToReport,
                ShouldClearStoredImportData = clearData,
                InitialLoadDate = initialLoadDate,
                ExchangeType = SelectedExportType,
                FolderPath = FolderPath,
                ExportFileName = ExportFileName,
                ImportFileName = ImportFileName,
                ProtocolVersion = (OneCProtocolVersion)SelectedProtocolVersion.Value,
                ShtrihM = new()
                {
                    ExportFilePath = ShtrihExportFilePath,
                    ExportFlagFilePath = ShtrihExportFlagFilePath,
                    ImportMode = ShtrihImportMode,
                    ImportFolderPath = ShtrihImportFolderPath,
                    ShouldClearStoredImportData = shtrihClearData,
                    InitialLoadDate = shtrihInitialLoadDate
                }
            };

            _settingsManager.Save(settings);

            _appController.ShowWorkingView();
        }
    }
}
