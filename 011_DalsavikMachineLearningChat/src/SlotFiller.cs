
/*
 * Stores an optional output destination catalog, supplied at construction, for this partial class.
 */
namespace Dalsavik.MachineLearning.Chat
{
    public partial class SlotFiller
    {
        private readonly IOutputDestinationCatalog? _destinations;

        /// <summary>
        /// Omitting the argument leaves the catalog null.
        /// </summary>
        public SlotFiller(IOutputDestinationCatalog? destinations = null)
        {
            _destinations = destinations;
        }
    }
}
