/*
 * Gives the TCP client a bindable name that ToString shows in place of the base description.
 */
using System.Reflection;

namespace SoldeNia.WPF.Infrastructure.Communication {

    [Obfuscation(Exclude = true)]
    public class NamedTCPCommunicator : SoldeNiaObservableTCPClient {

        private string name;
        public string Name {
            get => name;
            set => this.Set(nameof(Name), ref name, value);
        }

        public override string ToString() {
            // Both a null and an empty name fall back to the base text, so an empty name never
            // shows as blank.
            if (!string.IsNullOrEmpty(Name)) {
                return Name;
            }
            return base.ToString();
        }
    }
}
