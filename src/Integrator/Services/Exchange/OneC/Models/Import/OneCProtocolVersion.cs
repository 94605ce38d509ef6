/*
 * Lists the selectable 1C protocol versions. Each number is the major version times 1000 plus the
 * minor, and the Description gives the text shown in the settings combo box. The ushort base lets
 * SyncSettingsViewModel cast values to ushort for item ids and back from int when saving.
 */
using System.ComponentModel;

namespace Integrator.Services.Exchange.OneC.Models.Import
{
    public enum OneCProtocolVersion : ushort
    {
        [Description("3.1")]
        V31 = 3001,

        [Description("3.2")]
        V32 = 3002,

        [Description("3.3")]
        V33 = 3003,

        [Description("3.4")]
        V34 = 3004,

        [Description("3.5")]
        V35 = 3005,

        [Description("3.6")]
        V36 = 3006,

        [Description("3.7")]
        V37 = 3007,

        [Description("3.8")]
        V38 = 3008,

        [Description("3.9")]
        V39 = 3009,

        /// <summary>
        /// The jump from 3009 to 4000 follows the same rule: 4 × 1000 + 0.
        /// </summary>
        [Description("4.0")]
        V40 = 4000,

        [Description("4.1")]
        V41 = 4001,

        [Description("4.2")]
        V42 = 4002,

        [Description("4.3")]
        V43 = 4003,

        [Description("4.4")]
        V44 = 4004,

        [Description("4.5")]
        V45 = 4005,

        [Description("4.6")]
        V46 = 4006,

        [Description("4.7")]
        V47 = 4007
    }
}
