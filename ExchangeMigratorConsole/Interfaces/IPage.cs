/*
 * Lists what a wizard page exposes to its parent. It provides a panel, texts and visibility for
 * the left and right buttons, and an optional action with its availability and message. Its
 * navigation calls Next, Back and AlternativeNextAction each return a bool.
 */
using System;
using Zaltavex.ExchangeMigratorConsole.Controls;
using Zaltavex.ExchangeMigratorConsole.Gui.Forms.Wizard.Pages;
using Zaltavex.ExchangeMigratorDefs.Interfaces;

namespace Zaltavex.ExchangeMigratorConsole.Interfaces
{
    public interface IPage
    {
        PageActionBase ActionBase { get; }
        IPageParent PageParent { get; set; }
        bool IsActionAvailable { get; }
        string ActionMessage { get; }
        BarPanel Panel { get; }
        string LeftButtonText { get; }
        string RightButtonText { get; }
        bool IsLeftButton { get; }
        bool IsRightButton { get; }

        bool AlternativeNextAction();
        bool Next();
        bool Back();
        void Init();
        void Action();
    }
}
