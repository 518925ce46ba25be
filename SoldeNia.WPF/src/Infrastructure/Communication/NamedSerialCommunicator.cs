/*
 * Gives the serial communicator a bindable name used as its text; a null name falls back to the
 * base ToString, but an empty one shows as empty.
 */
using System.Reflection;

namespace SoldeNia.WPF.Infrastructure.Communication {

    [Obfuscation(Exclude = true)]
    public class NamedSerialCommunicator : SoldeNiaObservableSerial {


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
