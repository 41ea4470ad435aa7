/*
 * Describes one wizard page to its host: bar panel text and icon, both buttons' labels and
 * visibility, whether it ends the wizard, and back and next navigation.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces {
    /// <summary>
    /// Interface representing a wizard page.
    /// </summary>
    public interface IPage {
        IPageParent PageParent { get; set; }
        string BarPanelText { get; }
        string BarPanelIcon { get; }
        string LeftButtonText { get; }
        string RightButtonText { get; }
        bool IsLeftButton { get; }
        bool IsRightButton { get; }
        bool IsLastPage { get; }
        bool Next();
        bool Back();
        void Init();
    }
}
