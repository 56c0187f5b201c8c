using System.Diagnostics;

namespace FiveMLauncherAC
{
    public partial class MainWindow : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        // Fields for the named elements of MainWindow.xaml, in connection-id order. Connect fills them.
#nullable disable
        internal System.Windows.Controls.Border RootShell;
        internal System.Windows.Controls.Grid ParallaxBgLayer1;
        internal System.Windows.Media.TranslateTransform ParallaxTransform1;
        internal System.Windows.Controls.Grid ParallaxBgLayer2;
        internal System.Windows.Media.TranslateTransform ParallaxTransform2;
        internal System.Windows.Controls.Canvas AmbientParticleCanvas;
        internal System.Windows.Controls.Grid MainShellGrid;
        internal System.Windows.Media.ScaleTransform MainShellScale;
        internal System.Windows.Controls.TextBlock SubtitleText;
        internal System.Windows.Controls.Grid MascotFloatContainer;
        internal System.Windows.Media.TranslateTransform MascotFloatTransform;
        internal System.Windows.Shapes.Ellipse MascotRingOuter;
        internal System.Windows.Media.RotateTransform MascotRingRotate;
        internal System.Windows.Media.Effects.DropShadowEffect MascotGlowEffect;
        internal System.Windows.Controls.TextBlock HeroTitleText;
        internal System.Windows.Controls.TextBlock HeroDescText;
        internal System.Windows.Media.Effects.DropShadowEffect CityCardGlowEffect;
        internal System.Windows.Controls.TextBlock CityNameText;
        internal System.Windows.Shapes.Ellipse CityStatusDot;
        internal System.Windows.Controls.TextBlock CityStatusText;
        internal System.Windows.Controls.TextBlock CityPlayerCountText;
        internal System.Windows.Controls.TextBlock CityPlayerLabelText;
        internal System.Windows.Controls.TextBlock CitySlotPercentText;
        internal System.Windows.Controls.ProgressBar CitySlotProgressBar;
        internal System.Windows.Controls.Border DiscordProfileCard;
        internal System.Windows.Shapes.Path DiscordAvatarFallback;
        internal System.Windows.Shapes.Ellipse DiscordAvatarCircle;
        internal System.Windows.Media.ImageBrush DiscordAvatarBrush;
        internal System.Windows.Controls.TextBlock DiscordDisplayNameText;
        internal System.Windows.Controls.Border DiscordWhitelistBadge;
        internal System.Windows.Controls.TextBlock DiscordWhitelistBadgeText;
        internal System.Windows.Controls.TextBlock DiscordIdText;
        internal System.Windows.Shapes.Ellipse FiveMLinkDot;
        internal System.Windows.Controls.TextBlock FiveMLinkText;
        internal System.Windows.Controls.TextBlock ServerSyncBadgeText;
        internal System.Windows.Controls.Border AlertGlowBg;
        internal System.Windows.Media.Effects.DropShadowEffect AlertGlowEffect;
        internal System.Windows.Controls.Border SecurityAlertBorder;
        internal System.Windows.Controls.TextBlock SecurityAlertTitleText;
        internal System.Windows.Controls.TextBlock SecurityAlertSubText;
        internal System.Windows.Controls.Button ToolCacheBtn;
        internal System.Windows.Controls.TextBlock ToolCacheLabel;
        internal System.Windows.Controls.Button ToolNetBtn;
        internal System.Windows.Controls.TextBlock ToolNetLabel;
        internal System.Windows.Controls.Button ToolLogBtn;
        internal System.Windows.Controls.TextBlock ToolLogLabel;
        internal System.Windows.Controls.Button ToolKillBtn;
        internal System.Windows.Controls.TextBlock ToolKillLabel;
        internal System.Windows.Controls.Button SmoothPlayPillBtn;
        internal System.Windows.Controls.TextBlock SmoothPlayLabel;
        internal System.Windows.Controls.Button CrosshairPillBtn;
        internal System.Windows.Controls.TextBlock CrosshairLabel;
        internal System.Windows.Controls.Button SettingsPillBtn;
        internal System.Windows.Controls.TextBlock SettingsLabel;
        internal System.Windows.Controls.Button QuickLangPillBtn;
        internal System.Windows.Controls.TextBlock QuickLangLabel;
        internal System.Windows.Controls.Button RescanBtn;
        internal System.Windows.Controls.TextBlock RescanLabel;
        internal System.Windows.Controls.Button UpdatePillBtn;
        internal System.Windows.Controls.TextBlock UpdateLabel;
        internal System.Windows.Controls.Button BtnMinTaskbar;
        internal System.Windows.Controls.Button BtnMinTray;
        internal System.Windows.Controls.Button BtnCloseWindow;
        internal System.Windows.Controls.Canvas SakuraDecorCanvas;
        internal System.Windows.Shapes.Ellipse ScanRadarRing;
        internal System.Windows.Media.RotateTransform ScanRadarRotate;
        internal System.Windows.Shapes.Ellipse ScanHeadlineDot;
        internal System.Windows.Controls.TextBlock ScanHeadlineText;
        internal System.Windows.Controls.TextBlock ScanSubText;
        internal System.Windows.Controls.Button OpenViolationsFolderBtn;
        internal System.Windows.Controls.TextBlock OpenViolationsFolderText;
        internal System.Windows.Controls.TextBlock ScanPercentText;
        internal System.Windows.Controls.ProgressBar ScanProgressBar;
        internal System.Windows.Shapes.Rectangle ProgressShineBar;
        internal System.Windows.Media.TranslateTransform ProgressShineTransform;
        internal System.Windows.Controls.Expander ScanDetailsExpander;
        internal System.Windows.Controls.TextBlock ScanDetailsHeaderText;
        internal System.Windows.Controls.TextBlock ScanDetailsBodyText;
        internal System.Windows.Controls.ItemsControl ChecksGrid;
        internal System.Windows.Controls.Border ScanStatusBanner;
        internal System.Windows.Shapes.Path ScanStatusBannerIcon;
        internal System.Windows.Controls.TextBlock ScanStatusBannerTitle;
        internal System.Windows.Controls.TextBlock ScanStatusBannerSub;
        internal System.Windows.Shapes.Path EcgWavePath;
        internal System.Windows.Controls.TextBlock TrayHintText;
        internal System.Windows.Shapes.Path JoinChevronLeft;
        internal System.Windows.Controls.Border JoinEnergyRing;
        internal System.Windows.Media.ScaleTransform JoinRingScale;
        internal System.Windows.Controls.Border JoinGlowBackdrop;
        internal System.Windows.Media.Effects.DropShadowEffect JoinGlowEffect;
        internal System.Windows.Controls.Button JoinServerButton;
        internal System.Windows.Media.ScaleTransform JoinBtnScale;
        internal System.Windows.Shapes.Path JoinChevronRight;
        internal System.Windows.Controls.Button FooterHowToBtn;
        internal System.Windows.Controls.TextBlock FooterHowToLabel;
        internal System.Windows.Controls.Button FooterPrivacyBtn;
        internal System.Windows.Controls.TextBlock FooterPrivacyLabel;
        internal System.Windows.Controls.Button FooterStatsBtn;
        internal System.Windows.Controls.TextBlock FooterStatsLabel;
        internal System.Windows.Controls.TextBlock FooterStatusText;
        internal System.Windows.Controls.TextBlock VersionText;
        internal System.Windows.Controls.Grid ConsentOverlay;
        internal System.Windows.Controls.Border ConsentCard;
        internal System.Windows.Controls.TextBlock ConsentTitleText;
        internal System.Windows.Controls.TextBlock ConsentSubText;
        internal System.Windows.Controls.Button ConsentLangViBtn;
        internal System.Windows.Controls.Button ConsentLangEnBtn;
        internal System.Windows.Controls.TextBlock ConsentBodyText;
        internal System.Windows.Controls.CheckBox ConsentChk1;
        internal System.Windows.Controls.TextBlock ConsentChk1Text;
        internal System.Windows.Controls.CheckBox ConsentChk2;
        internal System.Windows.Controls.TextBlock ConsentChk2Text;
        internal System.Windows.Controls.Button ConsentDeclineBtn;
        internal System.Windows.Controls.Button ConsentAcceptBtn;
        internal System.Windows.Controls.Grid SmoothPlayOverlay;
        internal System.Windows.Controls.Border SmoothPlayCard;
        internal System.Windows.Controls.TextBlock SmoothTitleText;
        internal System.Windows.Controls.TextBlock SmoothSubText;
        internal System.Windows.Controls.Border SmoothConsentNotice;
        internal System.Windows.Controls.TextBlock SmoothConsentNoticeText;
        internal System.Windows.Controls.CheckBox SmoothTimerChk;
        internal System.Windows.Controls.TextBlock SmoothTimerTitle;
        internal System.Windows.Controls.TextBlock SmoothTimerDesc;
        internal System.Windows.Controls.TextBlock TimerCompatibilityText;
        internal System.Windows.Controls.CheckBox SmoothLowerBusyChk;
        internal System.Windows.Controls.TextBlock SmoothBusyTitle;
        internal System.Windows.Controls.TextBlock SmoothBusyDesc;
        internal System.Windows.Controls.TextBlock SmoothBusyNote;
        internal System.Windows.Controls.CheckBox SmoothRamCleanerChk;
        internal System.Windows.Controls.TextBlock SmoothRamTitle;
        internal System.Windows.Controls.TextBlock SmoothRamDesc;
        internal System.Windows.Controls.TextBlock SmoothWarnTitle;
        internal System.Windows.Controls.TextBlock SmoothWarnDesc;
        internal System.Windows.Controls.CheckBox SmoothConsentChk;
        internal System.Windows.Controls.TextBlock SmoothConsentBoxText;
        internal System.Windows.Controls.Button SmoothCloseBtn;
        internal System.Windows.Controls.Grid CrosshairModalOverlay;
        internal System.Windows.Controls.Border CrosshairCard;
        internal System.Windows.Controls.TextBlock ChTitleText;
        internal System.Windows.Controls.TextBlock ChSubText;
        internal System.Windows.Controls.Canvas CrosshairPreviewCanvas;
        internal System.Windows.Media.Effects.DropShadowEffect ChPreviewGlow;
        internal System.Windows.Controls.CheckBox CrosshairEnableChk;
        internal System.Windows.Controls.CheckBox CrosshairGlowChk;
        internal System.Windows.Controls.TextBlock ChStyleLabel;
        internal System.Windows.Controls.RadioButton StyleDotRadio;
        internal System.Windows.Controls.RadioButton StyleCrossRadio;
        internal System.Windows.Controls.RadioButton StyleDynamicGapRadio;
        internal System.Windows.Controls.RadioButton StyleCircleDotRadio;
        internal System.Windows.Controls.RadioButton StyleDiamondRadio;
        internal System.Windows.Controls.RadioButton StyleTacticalTRadio;
        internal System.Windows.Controls.RadioButton StyleBracketsRadio;
        internal System.Windows.Controls.RadioButton StyleBunnyRadio;
        internal System.Windows.Controls.TextBlock ChColorLabel;
        internal System.Windows.Controls.RadioButton ColorPinkRadio;
        internal System.Windows.Controls.RadioButton ColorWhiteRadio;
        internal System.Windows.Controls.RadioButton ColorMintRadio;
        internal System.Windows.Controls.RadioButton ColorSkyRadio;
        internal System.Windows.Controls.RadioButton ColorGoldRadio;
        internal System.Windows.Controls.RadioButton ColorCrimsonRadio;
        internal System.Windows.Controls.TextBlock ChCustomHexLabel;
        internal System.Windows.Controls.TextBox ChCustomHexBox;
        internal System.Windows.Controls.TextBlock ChSizeLabel;
        internal System.Windows.Controls.TextBlock ChSizeValText;
        internal System.Windows.Controls.Slider ChSizeSlider;
        internal System.Windows.Controls.TextBlock ChThickLabel;
        internal System.Windows.Controls.TextBlock ChThickValText;
        internal System.Windows.Controls.Slider ChThickSlider;
        internal System.Windows.Controls.TextBlock ChGapLabel;
        internal System.Windows.Controls.TextBlock ChGapValText;
        internal System.Windows.Controls.Slider ChGapSlider;
        internal System.Windows.Controls.TextBlock ChOpacityLabel;
        internal System.Windows.Controls.TextBlock ChOpacityValText;
        internal System.Windows.Controls.Slider ChOpacitySlider;
        internal System.Windows.Controls.TextBlock ChBorderlessHintText;
        internal System.Windows.Controls.Button ChResetBtn;
        internal System.Windows.Controls.Button ChCloseBtn;
        internal System.Windows.Controls.Button ChApplyBtn;
        internal System.Windows.Controls.Grid SettingsOverlay;
        internal System.Windows.Controls.Border SettingsCard;
        internal System.Windows.Controls.TextBlock SetTitleText;
        internal System.Windows.Controls.TextBlock SetSubText;
        internal System.Windows.Controls.CheckBox MinimiseTrayChk;
        internal System.Windows.Controls.TextBlock SetTrayTitle;
        internal System.Windows.Controls.TextBlock SetTrayDesc;
        internal System.Windows.Controls.CheckBox TrayNotifyChk;
        internal System.Windows.Controls.TextBlock SetNotifyTitle;
        internal System.Windows.Controls.TextBlock SetNotifyDesc;
        internal System.Windows.Controls.TextBlock SetGfxModeTitle;
        internal System.Windows.Controls.TextBlock SetGfxModeDesc;
        internal System.Windows.Controls.Button GfxLowBtn;
        internal System.Windows.Controls.Button GfxBalancedBtn;
        internal System.Windows.Controls.Button GfxUltraBtn;
        internal System.Windows.Controls.CheckBox UiSoundChk;
        internal System.Windows.Controls.TextBlock SetUiSoundTitle;
        internal System.Windows.Controls.TextBlock SetUiSoundDesc;
        internal System.Windows.Controls.Button LangViBtn;
        internal System.Windows.Controls.Button LangEnBtn;
        internal System.Windows.Controls.Button SetSaveBtn;
        internal System.Windows.Controls.Grid BlockingExeOverlay;
        internal System.Windows.Controls.Border BlockingExeCard;
        internal System.Windows.Controls.TextBlock BlockModalTitle;
        internal System.Windows.Controls.TextBlock BlockModalSub;
        internal System.Windows.Controls.ItemsControl BlockingExeList;
        internal System.Windows.Controls.Button BlockDismissBtn;
        internal System.Windows.Controls.Button BlockKillAndRescanBtn;
        internal System.Windows.Controls.Grid BunnyDialogOverlay;
        internal System.Windows.Controls.Border BunnyDialogCard;
        internal System.Windows.Controls.TextBlock DialogIconText;
        internal System.Windows.Controls.TextBlock DialogTitleText;
        internal System.Windows.Controls.TextBlock DialogMessageText;
        internal System.Windows.Controls.Button DialogCancelBtn;
        internal System.Windows.Controls.Button DialogSecondaryBtn;
        internal System.Windows.Controls.Button DialogPrimaryBtn;
        internal System.Windows.Controls.Grid StatsOverlay;
        internal System.Windows.Controls.Border StatsCard;
        internal System.Windows.Controls.TextBlock StatsTitleText;
        internal System.Windows.Controls.TextBlock StatsSubText;
        internal System.Windows.Controls.TextBlock StatServerLbl;
        internal System.Windows.Controls.TextBlock StatServerValueText;
        internal System.Windows.Controls.TextBlock StatPlayersLbl;
        internal System.Windows.Controls.TextBlock StatPlayersValueText;
        internal System.Windows.Controls.TextBlock StatDurationLbl;
        internal System.Windows.Controls.TextBlock StatScanDurationText;
        internal System.Windows.Controls.TextBlock StatSummaryLbl;
        internal System.Windows.Controls.TextBlock StatModulesSummaryText;
        internal System.Windows.Controls.TextBlock StatSessionText;
        internal System.Windows.Controls.TextBlock StatHwidText;
        internal System.Windows.Controls.Button StatsCloseBtn;
        internal System.Windows.Controls.Grid ViolationFolderOverlay;
        internal System.Windows.Controls.Border ViolationFolderCard;
        internal System.Windows.Controls.TextBlock ViolationPickerTitle;
        internal System.Windows.Controls.TextBlock ViolationPickerSub;
        internal System.Windows.Controls.ItemsControl ViolationFolderList;
        internal System.Windows.Controls.Button ViolationPickerCloseBtn;
        internal System.Windows.Controls.Grid DiscordGateOverlay;
        internal System.Windows.Controls.Border DiscordGateCard;
        internal System.Windows.Controls.TextBlock DiscordGateTitleText;
        internal System.Windows.Controls.TextBlock DiscordGateSubText;
        internal System.Windows.Controls.Border DiscordGateAccountBox;
        internal System.Windows.Media.ImageBrush DiscordGateAvatarBrush;
        internal System.Windows.Controls.TextBlock DiscordGateUserNameText;
        internal System.Windows.Controls.TextBlock DiscordGateUserIdText;
        internal System.Windows.Controls.TextBlock DiscordGateReq1Text;
        internal System.Windows.Controls.TextBlock DiscordGateReq2Text;
        internal System.Windows.Controls.TextBlock DiscordGateStatusText;
        internal System.Windows.Controls.Button DiscordGateExitBtn;
        internal System.Windows.Controls.Button DiscordGateWebBtn;
        internal System.Windows.Controls.Button DiscordGateRetryBtn;
        internal System.Windows.Controls.Button DiscordGateLoginBtn;
        internal System.Windows.Controls.Border BunnyToastBorder;
        internal System.Windows.Media.TranslateTransform ToastSlideTransform;
        internal System.Windows.Controls.Border ToastAccentBar;
        internal System.Windows.Controls.TextBlock ToastTitleText;
        internal System.Windows.Controls.TextBlock ToastSubText;
        internal System.Windows.Controls.Grid LoadingOverlay;
        internal System.Windows.Media.RotateTransform LoadingRingRotate;
        internal System.Windows.Controls.TextBlock LoadingSubText;
#nullable restore

        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.10.0")]
        public void InitializeComponent()
        {
            if (_contentLoaded)
            {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/FiveMLauncherAC;component/mainwindow.xaml", System.UriKind.Relative);
            System.Windows.Application.LoadComponent(this, resourceLocater);
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.10.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 1:
                    ((MainWindow)(target)).Closing += Window_Closing;
                    break;
                case 2:
                    this.RootShell = ((System.Windows.Controls.Border)(target));
                    ((System.Windows.Controls.Border)(target)).MouseLeftButtonDown += this.RootShell_MouseLeftButtonDown;
                    ((System.Windows.Controls.Border)(target)).MouseMove += this.RootShell_MouseMove;
                    ((System.Windows.Controls.Border)(target)).MouseLeave += this.RootShell_MouseLeave;
                    break;
                case 3:
                    this.ParallaxBgLayer1 = ((System.Windows.Controls.Grid)(target));
                    break;
                case 4:
                    this.ParallaxTransform1 = ((System.Windows.Media.TranslateTransform)(target));
                    break;
                case 5:
                    this.ParallaxBgLayer2 = ((System.Windows.Controls.Grid)(target));
                    break;
                case 6:
                    this.ParallaxTransform2 = ((System.Windows.Media.TranslateTransform)(target));
                    break;
                case 7:
                    this.AmbientParticleCanvas = ((System.Windows.Controls.Canvas)(target));
                    break;
                case 8:
                    this.MainShellGrid = ((System.Windows.Controls.Grid)(target));
                    break;
                case 9:
                    this.MainShellScale = ((System.Windows.Media.ScaleTransform)(target));
                    break;
                case 10:
                    ((System.Windows.Controls.Grid)(target)).MouseLeftButtonDown += this.Header_MouseLeftButtonDown;
                    break;
                case 11:
                    this.SubtitleText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 12:
                    this.MascotFloatContainer = ((System.Windows.Controls.Grid)(target));
                    break;
                case 13:
                    this.MascotFloatTransform = ((System.Windows.Media.TranslateTransform)(target));
                    break;
                case 14:
                    this.MascotRingOuter = ((System.Windows.Shapes.Ellipse)(target));
                    break;
                case 15:
                    this.MascotRingRotate = ((System.Windows.Media.RotateTransform)(target));
                    break;
                case 16:
                    this.MascotGlowEffect = ((System.Windows.Media.Effects.DropShadowEffect)(target));
                    break;
                case 17:
                    this.HeroTitleText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 18:
                    this.HeroDescText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 19:
                    this.CityCardGlowEffect = ((System.Windows.Media.Effects.DropShadowEffect)(target));
                    break;
                case 20:
                    this.CityNameText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 21:
                    this.CityStatusDot = ((System.Windows.Shapes.Ellipse)(target));
                    break;
                case 22:
                    this.CityStatusText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 23:
                    this.CityPlayerCountText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 24:
                    this.CityPlayerLabelText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 25:
                    this.CitySlotPercentText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 26:
                    this.CitySlotProgressBar = ((System.Windows.Controls.ProgressBar)(target));
                    break;
                case 27:
                    ((System.Windows.Controls.Button)(target)).Click += this.DiscordCard_Click;
                    break;
                case 28:
                    this.DiscordProfileCard = ((System.Windows.Controls.Border)(target));
                    break;
                case 29:
                    this.DiscordAvatarFallback = ((System.Windows.Shapes.Path)(target));
                    break;
                case 30:
                    this.DiscordAvatarCircle = ((System.Windows.Shapes.Ellipse)(target));
                    break;
                case 31:
                    this.DiscordAvatarBrush = ((System.Windows.Media.ImageBrush)(target));
                    break;
                case 32:
                    this.DiscordDisplayNameText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 33:
                    this.DiscordWhitelistBadge = ((System.Windows.Controls.Border)(target));
                    break;
                case 34:
                    this.DiscordWhitelistBadgeText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 35:
                    this.DiscordIdText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 36:
                    this.FiveMLinkDot = ((System.Windows.Shapes.Ellipse)(target));
                    break;
                case 37:
                    this.FiveMLinkText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 38:
                    this.ServerSyncBadgeText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 39:
                    ((System.Windows.Controls.Button)(target)).Click += this.SecurityAlertCard_Click;
                    break;
                case 40:
                    this.AlertGlowBg = ((System.Windows.Controls.Border)(target));
                    break;
                case 41:
                    this.AlertGlowEffect = ((System.Windows.Media.Effects.DropShadowEffect)(target));
                    break;
                case 42:
                    this.SecurityAlertBorder = ((System.Windows.Controls.Border)(target));
                    break;
                case 43:
                    this.SecurityAlertTitleText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 44:
                    this.SecurityAlertSubText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 45:
                    this.ToolCacheBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.SmoothPcSettings_Click;
                    break;
                case 46:
                    this.ToolCacheLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 47:
                    this.ToolNetBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.ResetNetwork_Click;
                    break;
                case 48:
                    this.ToolNetLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 49:
                    this.ToolLogBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.RestoreLogging_Click;
                    break;
                case 50:
                    this.ToolLogLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 51:
                    this.ToolKillBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.KillFiveM_Click;
                    break;
                case 52:
                    this.ToolKillLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 53:
                    ((System.Windows.Controls.Grid)(target)).MouseLeftButtonDown += this.Header_MouseLeftButtonDown;
                    break;
                case 54:
                    this.SmoothPlayPillBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.OpenSmoothPlay_Click;
                    break;
                case 55:
                    this.SmoothPlayLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 56:
                    this.CrosshairPillBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.OpenCrosshair_Click;
                    break;
                case 57:
                    this.CrosshairLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 58:
                    this.SettingsPillBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.OpenSettings_Click;
                    break;
                case 59:
                    this.SettingsLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 60:
                    this.QuickLangPillBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.ToggleQuickLanguage_Click;
                    break;
                case 61:
                    this.QuickLangLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 62:
                    this.RescanBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.Rescan_Click;
                    break;
                case 63:
                    this.RescanLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 64:
                    this.UpdatePillBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.UpdateLauncher_Click;
                    break;
                case 65:
                    this.UpdateLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 66:
                    this.BtnMinTaskbar = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.MinimizeTaskbar_Click;
                    break;
                case 67:
                    this.BtnMinTray = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.MinimizeToTray_Click;
                    break;
                case 68:
                    this.BtnCloseWindow = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.Close_Click;
                    break;
                case 69:
                    this.SakuraDecorCanvas = ((System.Windows.Controls.Canvas)(target));
                    break;
                case 70:
                    this.ScanRadarRing = ((System.Windows.Shapes.Ellipse)(target));
                    break;
                case 71:
                    this.ScanRadarRotate = ((System.Windows.Media.RotateTransform)(target));
                    break;
                case 72:
                    this.ScanHeadlineDot = ((System.Windows.Shapes.Ellipse)(target));
                    break;
                case 73:
                    this.ScanHeadlineText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 74:
                    this.ScanSubText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 75:
                    this.OpenViolationsFolderBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.OpenViolationsFolder_Click;
                    break;
                case 76:
                    this.OpenViolationsFolderText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 77:
                    this.ScanPercentText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 78:
                    this.ScanProgressBar = ((System.Windows.Controls.ProgressBar)(target));
                    break;
                case 79:
                    this.ProgressShineBar = ((System.Windows.Shapes.Rectangle)(target));
                    break;
                case 80:
                    this.ProgressShineTransform = ((System.Windows.Media.TranslateTransform)(target));
                    break;
                case 81:
                    this.ScanDetailsExpander = ((System.Windows.Controls.Expander)(target));
                    break;
                case 82:
                    this.ScanDetailsHeaderText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 83:
                    this.ScanDetailsBodyText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 84:
                    this.ChecksGrid = ((System.Windows.Controls.ItemsControl)(target));
                    break;
                case 85:
                    this.ScanStatusBanner = ((System.Windows.Controls.Border)(target));
                    break;
                case 86:
                    this.ScanStatusBannerIcon = ((System.Windows.Shapes.Path)(target));
                    break;
                case 87:
                    this.ScanStatusBannerTitle = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 88:
                    this.ScanStatusBannerSub = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 89:
                    this.EcgWavePath = ((System.Windows.Shapes.Path)(target));
                    break;
                case 90:
                    this.TrayHintText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 91:
                    this.JoinChevronLeft = ((System.Windows.Shapes.Path)(target));
                    break;
                case 92:
                    this.JoinEnergyRing = ((System.Windows.Controls.Border)(target));
                    break;
                case 93:
                    this.JoinRingScale = ((System.Windows.Media.ScaleTransform)(target));
                    break;
                case 94:
                    this.JoinGlowBackdrop = ((System.Windows.Controls.Border)(target));
                    break;
                case 95:
                    this.JoinGlowEffect = ((System.Windows.Media.Effects.DropShadowEffect)(target));
                    break;
                case 96:
                    this.JoinServerButton = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.JoinServer_Click;
                    break;
                case 97:
                    this.JoinBtnScale = ((System.Windows.Media.ScaleTransform)(target));
                    break;
                case 98:
                    this.JoinChevronRight = ((System.Windows.Shapes.Path)(target));
                    break;
                case 99:
                    this.FooterHowToBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.HowToUse_Click;
                    break;
                case 100:
                    this.FooterHowToLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 101:
                    this.FooterPrivacyBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.OpenConsentFromFooter_Click;
                    break;
                case 102:
                    this.FooterPrivacyLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 103:
                    this.FooterStatsBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.OpenStats_Click;
                    break;
                case 104:
                    this.FooterStatsLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 105:
                    this.FooterStatusText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 106:
                    this.VersionText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 107:
                    this.ConsentOverlay = ((System.Windows.Controls.Grid)(target));
                    break;
                case 108:
                    this.ConsentCard = ((System.Windows.Controls.Border)(target));
                    break;
                case 109:
                    this.ConsentTitleText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 110:
                    this.ConsentSubText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 111:
                    this.ConsentLangViBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.ConsentLangVi_Click;
                    break;
                case 112:
                    this.ConsentLangEnBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.ConsentLangEn_Click;
                    break;
                case 113:
                    this.ConsentBodyText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 114:
                    this.ConsentChk1 = ((System.Windows.Controls.CheckBox)(target));
                    ((System.Windows.Controls.CheckBox)(target)).Checked += this.ConsentCheckChanged;
                    ((System.Windows.Controls.CheckBox)(target)).Unchecked += this.ConsentCheckChanged;
                    break;
                case 115:
                    this.ConsentChk1Text = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 116:
                    this.ConsentChk2 = ((System.Windows.Controls.CheckBox)(target));
                    ((System.Windows.Controls.CheckBox)(target)).Checked += this.ConsentCheckChanged;
                    ((System.Windows.Controls.CheckBox)(target)).Unchecked += this.ConsentCheckChanged;
                    break;
                case 117:
                    this.ConsentChk2Text = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 118:
                    this.ConsentDeclineBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.ConsentDecline_Click;
                    break;
                case 119:
                    this.ConsentAcceptBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.ConsentAccept_Click;
                    break;
                case 120:
                    this.SmoothPlayOverlay = ((System.Windows.Controls.Grid)(target));
                    break;
                case 121:
                    this.SmoothPlayCard = ((System.Windows.Controls.Border)(target));
                    break;
                case 122:
                    this.SmoothTitleText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 123:
                    this.SmoothSubText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 124:
                    ((System.Windows.Controls.Button)(target)).Click += this.CloseSmoothPlay_Click;
                    break;
                case 125:
                    this.SmoothConsentNotice = ((System.Windows.Controls.Border)(target));
                    break;
                case 126:
                    this.SmoothConsentNoticeText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 127:
                    this.SmoothTimerChk = ((System.Windows.Controls.CheckBox)(target));
                    ((System.Windows.Controls.CheckBox)(target)).Checked += this.SmoothOptionChanged;
                    ((System.Windows.Controls.CheckBox)(target)).Unchecked += this.SmoothOptionChanged;
                    break;
                case 128:
                    this.SmoothTimerTitle = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 129:
                    this.SmoothTimerDesc = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 130:
                    this.TimerCompatibilityText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 131:
                    this.SmoothLowerBusyChk = ((System.Windows.Controls.CheckBox)(target));
                    ((System.Windows.Controls.CheckBox)(target)).Checked += this.SmoothOptionChanged;
                    ((System.Windows.Controls.CheckBox)(target)).Unchecked += this.SmoothOptionChanged;
                    break;
                case 132:
                    this.SmoothBusyTitle = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 133:
                    this.SmoothBusyDesc = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 134:
                    this.SmoothBusyNote = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 135:
                    this.SmoothRamCleanerChk = ((System.Windows.Controls.CheckBox)(target));
                    ((System.Windows.Controls.CheckBox)(target)).Checked += this.SmoothOptionChanged;
                    ((System.Windows.Controls.CheckBox)(target)).Unchecked += this.SmoothOptionChanged;
                    break;
                case 136:
                    this.SmoothRamTitle = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 137:
                    this.SmoothRamDesc = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 138:
                    this.SmoothWarnTitle = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 139:
                    this.SmoothWarnDesc = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 140:
                    this.SmoothConsentChk = ((System.Windows.Controls.CheckBox)(target));
                    ((System.Windows.Controls.CheckBox)(target)).Checked += this.SmoothConsentChanged;
                    ((System.Windows.Controls.CheckBox)(target)).Unchecked += this.SmoothConsentChanged;
                    break;
                case 141:
                    this.SmoothConsentBoxText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 142:
                    this.SmoothCloseBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.CloseSmoothPlay_Click;
                    break;
                case 143:
                    this.CrosshairModalOverlay = ((System.Windows.Controls.Grid)(target));
                    break;
                case 144:
                    this.CrosshairCard = ((System.Windows.Controls.Border)(target));
                    break;
                case 145:
                    this.ChTitleText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 146:
                    this.ChSubText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 147:
                    this.CrosshairPreviewCanvas = ((System.Windows.Controls.Canvas)(target));
                    break;
                case 148:
                    this.ChPreviewGlow = ((System.Windows.Media.Effects.DropShadowEffect)(target));
                    break;
                case 149:
                    this.CrosshairEnableChk = ((System.Windows.Controls.CheckBox)(target));
                    break;
                case 150:
                    this.CrosshairGlowChk = ((System.Windows.Controls.CheckBox)(target));
                    ((System.Windows.Controls.CheckBox)(target)).Checked += this.CrosshairPreviewOption_Changed;
                    ((System.Windows.Controls.CheckBox)(target)).Unchecked += this.CrosshairPreviewOption_Changed;
                    break;
                case 151:
                    this.ChStyleLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 152:
                    this.StyleDotRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairPreviewOption_Changed;
                    break;
                case 153:
                    this.StyleCrossRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairPreviewOption_Changed;
                    break;
                case 154:
                    this.StyleDynamicGapRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairPreviewOption_Changed;
                    break;
                case 155:
                    this.StyleCircleDotRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairPreviewOption_Changed;
                    break;
                case 156:
                    this.StyleDiamondRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairPreviewOption_Changed;
                    break;
                case 157:
                    this.StyleTacticalTRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairPreviewOption_Changed;
                    break;
                case 158:
                    this.StyleBracketsRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairPreviewOption_Changed;
                    break;
                case 159:
                    this.StyleBunnyRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairPreviewOption_Changed;
                    break;
                case 160:
                    this.ChColorLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 161:
                    this.ColorPinkRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairColorPreset_Changed;
                    break;
                case 162:
                    this.ColorWhiteRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairColorPreset_Changed;
                    break;
                case 163:
                    this.ColorMintRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairColorPreset_Changed;
                    break;
                case 164:
                    this.ColorSkyRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairColorPreset_Changed;
                    break;
                case 165:
                    this.ColorGoldRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairColorPreset_Changed;
                    break;
                case 166:
                    this.ColorCrimsonRadio = ((System.Windows.Controls.RadioButton)(target));
                    ((System.Windows.Controls.RadioButton)(target)).Checked += this.CrosshairColorPreset_Changed;
                    break;
                case 167:
                    this.ChCustomHexLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 168:
                    this.ChCustomHexBox = ((System.Windows.Controls.TextBox)(target));
                    ((System.Windows.Controls.TextBox)(target)).TextChanged += this.ChCustomHexBox_TextChanged;
                    break;
                case 169:
                    this.ChSizeLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 170:
                    this.ChSizeValText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 171:
                    this.ChSizeSlider = ((System.Windows.Controls.Slider)(target));
                    ((System.Windows.Controls.Slider)(target)).ValueChanged += this.CrosshairSlider_ValueChanged;
                    break;
                case 172:
                    this.ChThickLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 173:
                    this.ChThickValText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 174:
                    this.ChThickSlider = ((System.Windows.Controls.Slider)(target));
                    ((System.Windows.Controls.Slider)(target)).ValueChanged += this.CrosshairSlider_ValueChanged;
                    break;
                case 175:
                    this.ChGapLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 176:
                    this.ChGapValText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 177:
                    this.ChGapSlider = ((System.Windows.Controls.Slider)(target));
                    ((System.Windows.Controls.Slider)(target)).ValueChanged += this.CrosshairSlider_ValueChanged;
                    break;
                case 178:
                    this.ChOpacityLabel = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 179:
                    this.ChOpacityValText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 180:
                    this.ChOpacitySlider = ((System.Windows.Controls.Slider)(target));
                    ((System.Windows.Controls.Slider)(target)).ValueChanged += this.CrosshairSlider_ValueChanged;
                    break;
                case 181:
                    this.ChBorderlessHintText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 182:
                    this.ChResetBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.ResetCrosshair_Click;
                    break;
                case 183:
                    this.ChCloseBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.CloseCrosshair_Click;
                    break;
                case 184:
                    this.ChApplyBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.ApplyCrosshair_Click;
                    break;
                case 185:
                    this.SettingsOverlay = ((System.Windows.Controls.Grid)(target));
                    break;
                case 186:
                    this.SettingsCard = ((System.Windows.Controls.Border)(target));
                    break;
                case 187:
                    this.SetTitleText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 188:
                    this.SetSubText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 189:
                    ((System.Windows.Controls.Button)(target)).Click += this.CloseSettings_Click;
                    break;
                case 190:
                    this.MinimiseTrayChk = ((System.Windows.Controls.CheckBox)(target));
                    break;
                case 191:
                    this.SetTrayTitle = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 192:
                    this.SetTrayDesc = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 193:
                    this.TrayNotifyChk = ((System.Windows.Controls.CheckBox)(target));
                    break;
                case 194:
                    this.SetNotifyTitle = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 195:
                    this.SetNotifyDesc = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 196:
                    this.SetGfxModeTitle = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 197:
                    this.SetGfxModeDesc = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 198:
                    this.GfxLowBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.SetGfxLow_Click;
                    break;
                case 199:
                    this.GfxBalancedBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.SetGfxBalanced_Click;
                    break;
                case 200:
                    this.GfxUltraBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.SetGfxUltra_Click;
                    break;
                case 201:
                    this.UiSoundChk = ((System.Windows.Controls.CheckBox)(target));
                    break;
                case 202:
                    this.SetUiSoundTitle = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 203:
                    this.SetUiSoundDesc = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 204:
                    this.LangViBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.SetLangVi_Click;
                    break;
                case 205:
                    this.LangEnBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.SetLangEn_Click;
                    break;
                case 206:
                    this.SetSaveBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.SaveSettings_Click;
                    break;
                case 207:
                    this.BlockingExeOverlay = ((System.Windows.Controls.Grid)(target));
                    break;
                case 208:
                    this.BlockingExeCard = ((System.Windows.Controls.Border)(target));
                    break;
                case 209:
                    this.BlockModalTitle = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 210:
                    this.BlockModalSub = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 211:
                    this.BlockingExeList = ((System.Windows.Controls.ItemsControl)(target));
                    break;
                case 212:
                    this.BlockDismissBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.DismissBlockingModal_Click;
                    break;
                case 213:
                    this.BlockKillAndRescanBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.KillBlockingExesAndRescan_Click;
                    break;
                case 214:
                    this.BunnyDialogOverlay = ((System.Windows.Controls.Grid)(target));
                    break;
                case 215:
                    this.BunnyDialogCard = ((System.Windows.Controls.Border)(target));
                    break;
                case 216:
                    this.DialogIconText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 217:
                    this.DialogTitleText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 218:
                    this.DialogMessageText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 219:
                    this.DialogCancelBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.DialogCancel_Click;
                    break;
                case 220:
                    this.DialogSecondaryBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.DialogSecondary_Click;
                    break;
                case 221:
                    this.DialogPrimaryBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.DialogPrimary_Click;
                    break;
                case 222:
                    this.StatsOverlay = ((System.Windows.Controls.Grid)(target));
                    break;
                case 223:
                    this.StatsCard = ((System.Windows.Controls.Border)(target));
                    break;
                case 224:
                    this.StatsTitleText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 225:
                    this.StatsSubText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 226:
                    ((System.Windows.Controls.Button)(target)).Click += this.CloseStats_Click;
                    break;
                case 227:
                    this.StatServerLbl = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 228:
                    this.StatServerValueText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 229:
                    this.StatPlayersLbl = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 230:
                    this.StatPlayersValueText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 231:
                    this.StatDurationLbl = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 232:
                    this.StatScanDurationText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 233:
                    this.StatSummaryLbl = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 234:
                    this.StatModulesSummaryText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 235:
                    this.StatSessionText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 236:
                    this.StatHwidText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 237:
                    this.StatsCloseBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.CloseStats_Click;
                    break;
                case 238:
                    this.ViolationFolderOverlay = ((System.Windows.Controls.Grid)(target));
                    break;
                case 239:
                    this.ViolationFolderCard = ((System.Windows.Controls.Border)(target));
                    break;
                case 240:
                    this.ViolationPickerTitle = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 241:
                    this.ViolationPickerSub = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 242:
                    ((System.Windows.Controls.Button)(target)).Click += this.CloseViolationPicker_Click;
                    break;
                case 243:
                    this.ViolationFolderList = ((System.Windows.Controls.ItemsControl)(target));
                    break;
                case 245:
                    this.ViolationPickerCloseBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.CloseViolationPicker_Click;
                    break;
                case 246:
                    this.DiscordGateOverlay = ((System.Windows.Controls.Grid)(target));
                    break;
                case 247:
                    this.DiscordGateCard = ((System.Windows.Controls.Border)(target));
                    break;
                case 248:
                    this.DiscordGateTitleText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 249:
                    this.DiscordGateSubText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 250:
                    this.DiscordGateAccountBox = ((System.Windows.Controls.Border)(target));
                    break;
                case 251:
                    this.DiscordGateAvatarBrush = ((System.Windows.Media.ImageBrush)(target));
                    break;
                case 252:
                    this.DiscordGateUserNameText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 253:
                    this.DiscordGateUserIdText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 254:
                    this.DiscordGateReq1Text = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 255:
                    this.DiscordGateReq2Text = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 256:
                    this.DiscordGateStatusText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 257:
                    this.DiscordGateExitBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.DiscordGateExit_Click;
                    break;
                case 258:
                    this.DiscordGateWebBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.DiscordGateOpenWeb_Click;
                    break;
                case 259:
                    this.DiscordGateRetryBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.DiscordGateRetry_Click;
                    break;
                case 260:
                    this.DiscordGateLoginBtn = ((System.Windows.Controls.Button)(target));
                    ((System.Windows.Controls.Button)(target)).Click += this.DiscordGateLogin_Click;
                    break;
                case 261:
                    this.BunnyToastBorder = ((System.Windows.Controls.Border)(target));
                    break;
                case 262:
                    this.ToastSlideTransform = ((System.Windows.Media.TranslateTransform)(target));
                    break;
                case 263:
                    this.ToastAccentBar = ((System.Windows.Controls.Border)(target));
                    break;
                case 264:
                    this.ToastTitleText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 265:
                    this.ToastSubText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                case 266:
                    this.LoadingOverlay = ((System.Windows.Controls.Grid)(target));
                    break;
                case 267:
                    this.LoadingRingRotate = ((System.Windows.Media.RotateTransform)(target));
                    break;
                case 268:
                    this.LoadingSubText = ((System.Windows.Controls.TextBlock)(target));
                    break;
                default:
                    this._contentLoaded = true;
                    break;
            }
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.10.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                case 244:
                    ((System.Windows.Controls.Button)(target)).Click += this.OpenSelectedViolationFolder_Click;
                    break;
            }
        }
    }
}
