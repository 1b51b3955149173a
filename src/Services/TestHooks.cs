using TalriRia.Services.VpnApi;

namespace TalriRia.Services
{
    /// <summary>
    /// Dev-only test hooks for manual QA of the update flow.
    /// Toggled by editing source and rebuilding — NOT runtime-configurable.
    /// </summary>
    internal static class TestHooks
    {
        /// <summary>Show the floating "DEV" button that jumps the app to the Stores page.</summary>
        public static readonly bool ShowDevPanel = false;

        /// <summary>Auto-hide the DEV panel in DEBUG builds so it never steals focus while testing.</summary>
        public static readonly bool HideDevPanelInDebug = false;

        /// <summary>Force the Global + Russia tiles to be drawn on any build (incl. RELEASE smoke tests).</summary>
        public static readonly bool StorePageForceEnabled = false;

        /// <summary>Empty = production store URL / skip notelecom redirect.</summary>
        public static readonly string StOpenMockLink = "";

        /// <summary>When true, replaces any real check-app-version reply with a synthetic MSI update.
        /// Off by default; flip to true for update-flow smoke tests.</summary>
        public static readonly bool MockUpdate = false;
        public static readonly string MockMsiUrl = "https://downloads.example/proxy-x64-setup-3-6-3?download=1";
        public static readonly string MockTargetVersion = "3.6.3";
        public static readonly string MockUpdateType = "default";
        public static readonly string MockUpdateMode = "normal";

        /// <summary>Build a synthetic UpdateResponse used when MockUpdate is on.</summary>
        public static CheckAppVersionResponse BuildMockUpdateResponse() => new()
        {
            Update = new UpdateInfo
            {
                UpdateType = MockUpdateType,
                UpdateMode = MockUpdateMode,
                InAppUpdate = true,
                MsiUrl = MockMsiUrl,
                TargetVersion = MockTargetVersion,
                Size = 99_540_992,
                MsiSha256 = "AEE9853E5B45BEDE4C73D0262FC3DB460178D6DC0997591CC5E405B5BE41C31B",
                UpdateId = "mock-" + MockTargetVersion,
                UpdateTitle = "Доступно обновление",
                UpdateMessage = "Вышла новая версия приложения. Установите обновление.",
                UpdateMainButton = "Обновить сейчас",
                UpdateLaterButton = "Позже",
                UpdateTextAfterButton = "После обновления приложение перезапустится автоматически.",
                UpdateLink = MockMsiUrl,
            },
        };
    }
}
