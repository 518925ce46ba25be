/*
 * Wraps a private NmeaMatcher and exposes its matching as bindable settings that are saved.
 * Setting Format or HeaderToMatch also passes the value on to the inner matcher. CellsToMatch and
 * FileCaretPosition are only held here. Results come back through the inner matcher's MatchUpdated
 * event into LatestMatch, which raises this object's own MatchUpdated only when the text changes.
 */
using System.Threading.Tasks;
using SoldeNia.WPF.Infrastructure.Settings;

namespace SoldeNia.WPF.Infrastructure.Communication {

    public class MatcherVM : SavableObject, IMatcher {

        /// <summary>
        /// The definition list is empty but not null, so Parse runs, finds no definition and leaves
        /// every field name at the default.
        /// </summary>
        private readonly IMatcher matcher = new NmeaMatcher([]);
        private string latestMatch = string.Empty;
        private int fileCaretPosition;
        private string cellsToMatch = string.Empty;

        private string headerToMatch = string.Empty;
        private string format;

        public MatcherVM(SoldeNia.WPF.Shared.Dispatch.IDispatcher dispatcher)
            : this(new SubCXDoc(), string.Empty, dispatcher) { }
        public MatcherVM(ISettingsService settings, string id, SoldeNia.WPF.Shared.Dispatch.IDispatcher dispatcher)
            : base(settings ?? new SubCXDoc(), id, dispatcher, deferInit: false) {
            matcher.MatchUpdated += (s, e) => LatestMatch = e;
            // The returned task is discarded, so the constructor does not wait for saved values to
            // be applied.
            _ = LoadSettingsAsync();
        }

        public event System.EventHandler<string> MatchUpdated;

        [Savable]
        public string CellsToMatch { get => cellsToMatch;
            set => this.Set(nameof(CellsToMatch), ref cellsToMatch, value);
        }

        public int FileCaretPosition { get => fileCaretPosition;
            set => this.Set(nameof(FileCaretPosition), ref fileCaretPosition, value); }

        [Savable]
        public string Format { get => format;
            set { Set(nameof(Format), ref format, value); matcher.Format = value; } }

        [Savable]
        public string HeaderToMatch { get => headerToMatch; 
            set { this.Set(nameof(HeaderToMatch), ref headerToMatch, value); matcher.HeaderToMatch = value; } }

        public string LatestMatch { get => latestMatch; private set {
                if (this.Set(nameof(LatestMatch), ref latestMatch, value)) {
                    MatchUpdated?.Invoke(this, latestMatch);
                }
            } }        

        /// <summary>
        /// Both parse calls go straight to the inner matcher, and any new result also reaches
        /// LatestMatch through the subscription.
        /// </summary>
        public string Parse(string data) => matcher.Parse(data);
        public async Task ParseAsync(string data) => await matcher.ParseAsync(data);
    }
}
