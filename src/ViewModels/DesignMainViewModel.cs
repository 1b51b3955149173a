/*
 * Supplies fixed sample values for a main window's bindings, so its layout can be previewed
 * without live state. Every property is a plain auto-property, so setting one stores the value and
 * raises no change notification of its own. Every method body is empty, so bound actions do
 * nothing here.
 */
namespace TalriRia.ViewModels;
public class DesignMainViewModel : ResponsiveViewModel
{
    public bool IsConnected { get; set; }
    public bool IsConnecting { get; set; }
    public string ConnectionButtonText { get; set; } = "Подключиться";
    public string UploadTraffic { get; set; } = "152.3 MB";
    public string DownloadTraffic { get; set; } = "1.2 GB";
    public string ServerAddress { get; set; } = "Не подключено";
    public bool IsSideMenuOpen { get; set; }
    public bool IsUnsubscribeDialogOpen { get; set; }
    public string CurrentPage { get; set; } = "Главная";
    public bool IsMainBtnEnabled { get; set; }
    public bool IsSecondBtnEnabled { get; set; }
    public string MainText { get; set; } = "Загрузка данных...";
    public string MainBtnText { get; set; } = "Подключиться";
    public string MainBtnType { get; set; } = "";
    public string MainBtnLink { get; set; } = "";
    public string SecondBtnText { get; set; } = "Загрузка...";
    public string SecondBtnLink { get; set; } = "";
    public string UserEmail { get; set; } = "user@example.com";
    public string UserPlan { get; set; } = "Premium";
    /// <summary>
    /// Evaluated once per instance from the local clock, so each new instance shows a date three
    /// months after it was created.
    /// </summary>
    public System.DateTime ExpiryDate { get; set; } = System.DateTime.Now.AddMonths(3);
    public bool AutoConnect { get; set; } = true;
    public bool StartMinimized { get; set; }
    public string CurrentLanguage { get; set; } = "Русский";
    /// <summary>
    /// Has no initializer, so it starts as null, unlike the other text properties.
    /// </summary>
    public string AlertMessage { get; set; }
    /// <summary>
    /// Holds the first group of FullDeviceId followed by an ellipsis.
    /// </summary>
    public string DeviceId { get; set; } = "0EEDCE69...";
    public string FullDeviceId { get; set; } = "0EEDCE69-1234-5678-90AB-CDEF01234567";
    public bool HasVpnKey { get; set; } = true;
    public DesignMainViewModel()
    {
    }

    /// <summary>
    /// Empty body, so invoking it changes no property here.
    /// </summary>
    public void ToggleConnection()
    { }

    public void ToggleSideMenu()
    { }

    public void NavigateToPage(string page)
    { }

    public void OpenTelegram()
    { }

    public void SaveSettings()
    { }

    public void Logout()
    { }
}
