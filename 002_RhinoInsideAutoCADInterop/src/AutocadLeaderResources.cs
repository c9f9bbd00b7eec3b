using Autodesk.AutoCAD.DatabaseServices;
using ArrowType = Rhino.DocObjects.DimensionStyle.ArrowType;
using RhinoLeader = Rhino.Geometry.Leader;

namespace Rhino.Inside.AutoCAD.Interop
{
    /// <summary>
    /// Carries a Rhino leader's own text and sizes onto an AutoCAD MLeader, and resolves the
    /// database resources the MLeader refers to (text style, arrow block).
    /// </summary>
    public static class AutocadLeaderResources
    {
        /// <summary>
        /// Re-applies the Rhino leader's text, text height and arrow size, which
        /// SetDatabaseDefaults overwrites with the drawing's defaults. Lengths are the Rhino values
        /// times DimensionScale, converted by UnitConverter; zero sizes keep the defaults.
        /// </summary>
        public static void ReapplyLeaderAttributes(this MLeader mleader, RhinoLeader leader)
        {
            double scale = leader.DimensionScale > 0 ? leader.DimensionScale : 1.0;
            double textHeight = UnitConverter.ToAutoCadLength(leader.TextHeight * scale);
            if (textHeight > 0)
                mleader.TextHeight = textHeight;
            double arrowSize = UnitConverter.ToAutoCadLength(leader.LeaderArrowSize * scale);
            if (arrowSize > 0)
                mleader.ArrowSize = arrowSize;

            // A leader without text keeps whatever content the MLeader already has.
            string text = leader.PlainText ?? string.Empty;
            if (text.Length == 0)
                return;

            // The MText property hands out a copy, so the content is edited and assigned back.
            var mtext = mleader.MText ?? new MText();
            mtext.Contents = TextContentCodecs.ConvertPlainTextToMText(text);
            if (textHeight > 0)
                mtext.TextHeight = textHeight;
            mtext.TextStyleId = mleader.TextStyleId;
            mleader.ContentType = ContentType.MTextContent;
            mleader.MText = mtext;
        }

        /// <summary>
        /// Resolves the text style and the arrow block of the MLeader inside the open transaction;
        /// both are looked up by name and left at the defaults when the drawing has no match.
        /// A bake has not been through ReapplyLeaderAttributes yet, so it is run here first; the
        /// preview caller has already done it after SetDatabaseDefaults.
        /// </summary>
        public static void ApplyToMLeader(MLeader mleader, RhinoLeader leader, Database db, Transaction tx, bool isBake)
        {
            if (isBake)
                mleader.ReapplyLeaderAttributes(leader);

            // Text style: the Rhino dimension style's name first, then its font's family name.
            var textStyles = (TextStyleTable)tx.GetObject(db.TextStyleTableId, OpenMode.ForRead);
            foreach (var styleName in new[] { leader.DimensionStyle?.Name, leader.DimensionStyle?.Font?.FamilyName })
            {
                if (string.IsNullOrEmpty(styleName) || !textStyles.Has(styleName))
                    continue;
                mleader.TextStyleId = textStyles[styleName];
                var mtext = mleader.MText;
                if (mtext != null)
                {
                    mtext.TextStyleId = mleader.TextStyleId;
                    mleader.MText = mtext;
                }
                break;
            }

            // Arrow block: AutoCAD's named arrowhead for the Rhino arrow type. A solid triangle (or
            // an arrowhead the drawing does not hold) keeps the default closed filled arrow.
            string? arrowBlock = leader.LeaderArrowType switch
            {
                ArrowType.Dot => "_DOT",
                ArrowType.Tick => "_ARCHTICK",
                ArrowType.OpenArrow => "_OPEN",
                ArrowType.Rectangle => "_BOXFILLED",
                ArrowType.None => "_NONE",
                _ => null
            };
            var blocks = (BlockTable)tx.GetObject(db.BlockTableId, OpenMode.ForRead);
            if (arrowBlock != null && blocks.Has(arrowBlock))
                mleader.ArrowSymbolId = blocks[arrowBlock];
        }
    }
}
