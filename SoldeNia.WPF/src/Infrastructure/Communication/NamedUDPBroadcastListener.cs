/*
 * Adds a bindable name to the UDP broadcast listener and shows it as the object's text unless the
 * name is null.
 */
namespace SoldeNia.WPF.Infrastructure.Communication {
    public class NamedUDPBroadcastListener : SubCUDPBroadcastListener {

        private string name;
        public string Name {
            get => name;
            set => this.Set(nameof(Name), ref name, value);
        }
        public override string ToString() {
            return Name ?? base.ToString();
        }
    }
}
