/*
 * Holds one check's display state for data binding. Status drives four hex color strings and four
 * Visibility flags, and all of them are computed on each read rather than stored. These computed
 * members have no setters, so the Status setter raises a change notification for each one by name;
 * without that, a binding would not refresh when only Status changes. Status starts as Pending,
 * the enum's zero value, so before any assignment the pending/running indicator is the one shown.
 */
using System.ComponentModel;
using System.Windows;

namespace FiveMLauncherAC.Models
{
    /// <summary>
    /// UI mirror of a check result, with computed properties for color chips per severity.
    /// </summary>
    public sealed class CheckItemModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Key and IconData are init-only and never raise PropertyChanged, so they stay fixed after
        /// object initialization.
        /// </summary>
        public string Key { get; init; } = "";
        /// <summary>
        /// These setters raise PropertyChanged only when the value actually differs, so assigning
        /// the same text again causes no refresh. CallerMemberName supplies the property name.
        /// </summary>
        public string DisplayName { get => _displayName; set { if (_displayName != value) { _displayName = value; OnPropertyChanged(); } } }
        public string ShortDesc { get => _shortDesc; set { if (_shortDesc != value) { _shortDesc = value; OnPropertyChanged(); } } }
        public string IconData { get; init; } = "";

        public CheckSeverity Status
        {
            get => _status;
            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged();
                    // Every computed property below depends on Status. A new Status-derived member
                    // needs its own notification here, or bound views keep showing its old value.
                    OnPropertyChanged(nameof(StatusColor));
                    OnPropertyChanged(nameof(CardBorderColor));
                    OnPropertyChanged(nameof(CardBackground));
                    OnPropertyChanged(nameof(IconBrush));
                    OnPropertyChanged(nameof(PassVis));
                    OnPropertyChanged(nameof(WarnVis));
                    OnPropertyChanged(nameof(FailVis));
                    OnPropertyChanged(nameof(PendingOrRunVis));
                }
            }
        }
        public string Detail
        {
            get => _detail;
            set { if (_detail != value) { _detail = value; OnPropertyChanged(); } }
        }

        // ---------------- Computed colors ----------------

        public string StatusColor => Status switch
        {
            CheckSeverity.Pass    => "#35E69A",   // Xanh lá — hồng
            CheckSeverity.Warning => "#FFB74D",   // Cam hồng
            CheckSeverity.Fail    => "#FF4567",   // Đỏ hồng
            CheckSeverity.Running => "#FF2D95",   // Hồng đậm
            _                     => "#6B6270"    // Mờ xám hồng
        };

        /// <summary>
        /// Unlike CardBackground and IconBrush, this gives Pass its own border color, while Pending
        /// falls to the default.
        /// </summary>
        public string CardBorderColor => Status switch
        {
            CheckSeverity.Fail    => "#FF4567",
            CheckSeverity.Warning => "#FFB74D",
            CheckSeverity.Running => "#FF2D95",
            CheckSeverity.Pass    => "#7A2352",   // viền hồng nhạt để cụm pass cũng "ấm"
            _                     => "#4A1E38"
        };

        /// <summary>
        /// Pass and Pending share the default background; only Fail, Warning and Running get
        /// distinct ones.
        /// </summary>
        public string CardBackground => Status switch
        {
            CheckSeverity.Fail    => "#2A121C",
            CheckSeverity.Warning => "#261A16",
            CheckSeverity.Running => "#291425",
            _                     => "#21121E"   // giữ chất rose dark
        };

        public string IconBrush => Status switch
        {
            CheckSeverity.Fail    => "#FF4567",
            CheckSeverity.Warning => "#FFB74D",
            CheckSeverity.Running => "#FF2D95",
            _                     => "#FF80BF"    // icon lúc pending mang chất hồng nhẹ
        };

        // ---------------- Visibility helpers ----------------

        public Visibility PassVis    => Status == CheckSeverity.Pass    ? Visibility.Visible : Visibility.Collapsed;
        public Visibility WarnVis    => Status == CheckSeverity.Warning ? Visibility.Visible : Visibility.Collapsed;
        public Visibility FailVis    => Status == CheckSeverity.Fail    ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// For each defined CheckSeverity value exactly one of the four Visibility helpers is
        /// Visible, because Pending and Running share this one.
        /// </summary>
        public Visibility PendingOrRunVis => (Status == CheckSeverity.Pending || Status == CheckSeverity.Running) ? Visibility.Visible : Visibility.Collapsed;

        // ---------------- Boilerplate ----------------

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? prop = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

        // Backing fields — kept private so external code always goes through properties.
        private CheckSeverity _status;
        /// <summary>
        /// Detail starts as non-empty placeholder text, which bound views show until Detail is
        /// first assigned.
        /// </summary>
        private string _detail    = "Chờ kiểm tra...";
        private string _displayName = "";
        private string _shortDesc   = "";
    }
}
