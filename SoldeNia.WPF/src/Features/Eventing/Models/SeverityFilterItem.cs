using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldeNia.WPF.Features.Eventing.Models
{
    public class SeverityFilterItem : ObservableObject
    {
        private bool isChecked;
        private string name;
        private int v;

        public SeverityFilterItem(int val, string name) : this(val, name, false)
        {
        }

        public SeverityFilterItem(int val, string name, bool chk)
        {
            v = val;
            this.name = name;
            isChecked = chk;
        }

        public bool IsChecked { get => isChecked; set => SetProperty(ref isChecked, value); }
        public string Name { get => name; set => SetProperty(ref name, value); }
        public int Value { get => v; set => SetProperty(ref v, value); }
    }
}
