/*
 * Button flags: YesNo is Yes (1) plus No (2), and All is 7, all three.
 */
using System;
using System.Windows.Forms;
using Zaltavex.ExchangeMigratorConsole.Localization;

namespace Zaltavex.ExchangeMigratorConsole.Gui.Forms
{
    [FlagsAttribute]
    public enum CustomMessageBoxButtons
    {
        Yes = 1,
        No = 2,
        Ok = 4,
        YesNo = 3,
        All = 7
    }
}
