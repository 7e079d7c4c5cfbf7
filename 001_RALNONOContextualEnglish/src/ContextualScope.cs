/*
 * Enumerates UI areas, such as menus, HUD and modal windows, as scope values.
 */
using XUnity.AutoTranslator.Plugin.Core;
using XUnity.AutoTranslator.Plugin.Core.Endpoints;

namespace RALNONO.ContextualEnglish
{
    public enum ContextualScope
    {
        /// <summary>
        /// Value 0, so an unassigned ContextualScope field defaults to Other.
        /// </summary>
        Other,
        TitleMenu,
        ActiveModRow,
        ModScreen,
        NewGameMenu,
        InGameHud,
        ModalWindow
    }
}
