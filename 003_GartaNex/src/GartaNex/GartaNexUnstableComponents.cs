/*
 * Shows or hides a fixed set of Grasshopper components by changing the Exposure on their proxies
 * in the component server. The GUID set names the controlled components. Apply walks every
 * registered proxy and gives each one whose Guid is in the set the same exposure, leaving all
 * others untouched. The tools tab calls Apply after saving the visibility setting, and only when
 * Grasshopper is loaded.
 */
using System;
using System.Collections.Generic;
using Grasshopper;
using Grasshopper.Kernel;

namespace GartaNex
{
    /// <summary>
    /// 通过设置组件的 Exposure 为 Obscure（完全隐藏）来隐藏未调试的组件。
    /// </summary>
    public static class GartaNexUnstableComponents
    {
        /// <summary>
        /// Membership is the only rule. A component not listed here is never changed, and a listed
        /// GUID with no registered proxy has no effect. The HashSet keeps each lookup constant-time
        /// while Apply scans every proxy.
        /// </summary>
        private static readonly HashSet<Guid> ControlledGuids = new HashSet<Guid>
        {
            Guid.Parse("717C730D-67AD-549A-81FF-4A5E36BE28D9"),
            Guid.Parse("98944E80-5166-5E90-9540-00DDC58A149B"),
            Guid.Parse("12FAA72F-5497-5280-9C1A-B397092C3F34"),
            Guid.Parse("FED2D706-0C0C-5936-886D-8A6BC7AE428A"),
            Guid.Parse("3ED9AB3A-4524-5DEF-98FA-AD9BEA1095D7"),
            Guid.Parse("CD7B516E-BD35-55AD-BF0C-E8BA65E2A84B"),
            Guid.Parse("2C87FB94-6F13-571D-A39A-25982F51D217"),
            Guid.Parse("6D107B71-C28D-5E3F-93B2-7FF7A631AB0F"),
            Guid.Parse("B7B24F97-3FD5-51E8-A0E9-27C39E2073C2"),
            Guid.Parse("3761C1EF-F4AF-5F54-A8EA-E8541262D0F2"),
            Guid.Parse("2603FA05-0FDF-5FB4-BC22-A185EA4CC3EB"),
            Guid.Parse("63E406F8-1129-5A9A-8322-0415C464B869"),
            Guid.Parse("7F18433B-D38C-5923-8E3A-196985DE2128"),
            Guid.Parse("CEAA7AEB-E7F3-5299-A5CF-5C95E23150F1"),
            Guid.Parse("D103DCA4-3B7B-5959-99B1-12CDB2186BCC"),
            Guid.Parse("DD5393EB-9970-5D5F-94C1-9DBE468750AB"),
            Guid.Parse("FE0B4145-8C02-5D23-AF1D-9CE65AA00BD5"),
            Guid.Parse("6FF7CB59-CF93-53A6-AC30-4D42054A19DB"),
            Guid.Parse("F2B79272-D5F8-5933-8AE0-83AB39F9FB44"),
            Guid.Parse("EEA8DF36-3645-5D3D-9908-CCA5F7E88BDD"),
            Guid.Parse("F3518ADD-1997-5959-A7AF-5E97182A7083"),
            Guid.Parse("3AD70B3E-EEE2-52B6-82BB-AF56EC98F43B"),
            Guid.Parse("350C7C3D-A653-58CB-895F-661AF900AD5B"),
            Guid.Parse("6E08A144-BA28-5A8D-AE9C-C574F7DCDAAB"),
            Guid.Parse("7945D65C-141D-53CF-A4B0-FBCCA6F93BCF"),
            Guid.Parse("0632B967-744F-5CA3-B55D-5859BD01DA15"),
            Guid.Parse("369632ED-ECCA-5980-AE07-76B2309A0946"),
            Guid.Parse("25B88E40-3974-5A71-81C8-C16667018B65"),
            Guid.Parse("0A024250-8E6A-43BD-A1DC-B0EF22897B1D"),
            Guid.Parse("A9C49C6C-95AA-54B4-866E-29A8EE50B852"),
            Guid.Parse("E56DBC7A-7F45-4DDC-BAF3-BE9C42F02DBE"),
            Guid.Parse("BA44319A-52DA-5A6E-B458-2EDBD4084DD9"),
            Guid.Parse("5AC6B1EA-B215-521A-8D9D-47BA755A26BD"),
            Guid.Parse("52BB0763-71C4-5036-9CA3-CAD4FC049004"),
            Guid.Parse("117A2D6A-1C7A-5BFB-B511-04A83E503C98"),
            Guid.Parse("E4387A96-D2C5-5457-AA71-D79CB4592411"),
        };

        /// <summary>
        /// 遍历 ComponentServer 中所有代理，将受控组件的 Exposure 设为 Obscure 或清除。
        /// </summary>
        public static void Apply(bool visible)
        {
            // Any exception ends the loop silently, so proxies after the failing one keep their
            // current exposure and the caller gets no signal.
            try
            {
                var server = Instances.ComponentServer;
                // When no component server exists, nothing is changed.
                if (server == null) return;

                // true maps to primary and false to obscure, so a shown component ends up at
                // primary whatever exposure it had before it was hidden.
                GH_Exposure exposure = visible ? GH_Exposure.primary : GH_Exposure.obscure;

                foreach (IGH_ObjectProxy proxy in server.ObjectProxies)
                {
                    // Null proxies and proxies with an empty Guid are skipped before the set
                    // lookup.
                    if (proxy == null) continue;
                    if (proxy.Guid == Guid.Empty) continue;
                    if (ControlledGuids.Contains(proxy.Guid))
                        proxy.Exposure = exposure;
                }
            }
            catch { }
        }
    }
}
