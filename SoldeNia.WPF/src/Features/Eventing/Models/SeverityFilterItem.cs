/*
 * Holds one selectable severity option, a numeric value with a display name, and raises change
 * notifications when any of its three properties is set.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SoldeNia.WPF.Features.Eventing.Models
{
    public class SeverityFilterItem : ObservableObject
    {
        private bool isChecked;
        private string name;
        private int value;

        /// <summary>
        /// Items built through this constructor start unchecked.
        /// </summary>
        public SeverityFilterItem(int value, string name) : this(value, name, false)
        {
        }

        public SeverityFilterItem(int value, string name, bool isChecked)
        {
            this.value = value;
            this.name = name;
            this.isChecked = isChecked;
        }

        public bool IsChecked { get => isChecked; set => SetProperty(ref isChecked, value); }
        public string Name { get => name; set => SetProperty(ref name, value); }
        /// <summary>
        /// this.value names the field, because value alone is the setter's incoming argument.
        /// </summary>
        public int Value { get => this.value; set => SetProperty(ref this.value, value); }
    }
}
