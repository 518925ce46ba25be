using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldeNia.WPF.Features.ReportGeneration
{
    public class ReportProperty : ObservableObject
    {
        private string key;
        /// <summary>
        /// Key to associate with the value, which is displayed to the user
        /// </summary>
        public string Key
        {
            get => key;
            set => SetProperty(ref key, value);
        }

        private string value;
        /// <summary>
        /// Value that corresponds to the key, which is displayed to the user
        /// </summary>
        public string Value
        {
            get => value;
            set => SetProperty(ref this.value, value);
        }

        public ReportProperty(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }
}
