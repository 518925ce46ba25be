/*
 * Holds the display state of one blade: its angle, brushes, name, icon, how far it is closed and
 * whether it is selected. A click arrives through BladeClickedCommand with the mouse arguments. It
 * is passed on as the BladeClicked event, and the mouse event is then marked handled. Only
 * ClosedPercent, Icon and IsSelected raise PropertyChanged.
 */
using System;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows.Input;
using System.Windows.Media;

namespace SoldeNia.WPF.Features.Eventing.ViewModels
{
    public class ApertureBladeVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Angle and the name, brush and stroke properties below are plain auto-properties, so
        /// setting them raises no PropertyChanged. A change made after a view has bound them is not
        /// announced.
        /// </summary>
        public double Angle { get; set; }
        public Brush Fill { get; set; } = Brushes.DodgerBlue;
        public Brush Foreground { get; set; } = Brushes.White;
        public Brush HoverFill { get; set; } = Brushes.DeepSkyBlue;
        public Brush HoverStroke { get; set; } = Brushes.White;
        public string Name { get; set; } = string.Empty;
        public Brush Stroke { get; set; } = Brushes.White;
        public double StrokeThickness { get; set; } = 1;

        /// <summary>
        /// Raised when this blade is clicked.
        /// </summary>
        public event EventHandler? BladeClicked;

        /// <summary>
        /// Command executed when this blade is clicked.
        /// </summary>
        private RelayCommand<MouseButtonEventArgs>? _bladeClickedCommand;
        /// <summary>
        /// Created on first read and cached in _bladeClickedCommand, so every read returns the same
        /// command instance.
        /// </summary>
        public RelayCommand<MouseButtonEventArgs> BladeClickedCommand =>
            _bladeClickedCommand ??= new RelayCommand<MouseButtonEventArgs>(OnBladeClicked);

        private double _closedPercent;
        public double ClosedPercent
        {
            get => _closedPercent;
            set
            {
                // Exact equality: assigning the same value raises nothing, but any different
                // value, even by a tiny fraction, raises the event.
                if (_closedPercent == value) return;
                _closedPercent = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ClosedPercent)));
            }
        }

        private PathGeometry? _icon;
        public PathGeometry? Icon
        {
            get => _icon;
            set
            {
                if (_icon == value) return;
                _icon = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Icon)));
            }
        }

        /// <summary>
        /// Also a plain auto-property, so changes to it raise no PropertyChanged.
        /// </summary>
        public int NumberOfBlades { get; set; }

        private bool _isSelected;
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises BladeClicked with empty arguments and then marks the mouse event handled so it
        /// stops routing. A null argument, as when the command runs without a parameter, still
        /// raises the event.
        /// </summary>
        private void OnBladeClicked(MouseButtonEventArgs? e)
        {
            BladeClicked?.Invoke(this, EventArgs.Empty);
            if (e != null)
                e.Handled = true;
        }
    }
}
