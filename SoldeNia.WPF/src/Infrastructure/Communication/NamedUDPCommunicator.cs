/*
 * Gives the UDP communicator a bindable name, starting empty, that ToString shows only when
 * non-empty and otherwise uses the base text.
 */
using System.Reflection;

namespace SoldeNia.WPF.Infrastructure.Communication;

[Obfuscation(Exclude = true)]
public class NamedUDPCommunicator : SoldeNiaObservableUDP {
    private string name = string.Empty;

    public string Name {
        get => name;
        set => Set(nameof(Name), ref name, value);
    }

    public override string ToString() {
        return string.IsNullOrEmpty(Name) ? base.ToString() : Name;
    }
}
