/*
 * Turns a Grasshopper block instance into an AutoCAD block reference in model space. Create
 * reduces the instance to a definition name and a Rhino transform, and returns null when either is
 * missing. BakeToAutocad later looks up that name in the target database's block table and builds
 * a reference with the converted matrix. It then applies any optional layer, color and linetype
 * settings and adds an attribute reference for each attribute definition in the block. ToCadMatrix
 * and ApplySettings are helpers used only while baking.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Grasshopper.Kernel.Types;
using Grasshopper.Rhinoceros;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Interop;

namespace GartaNex.Components
{
    public class BakableInstanceReference : IAutocadBakeable
    {
        /// <summary>
        /// Only the definition name is stored, so baking resolves the block in the target document
        /// by name and fails if no block there has that name.
        /// </summary>
        private readonly string _blockName;
        private readonly Transform _transform;

        private BakableInstanceReference(string blockName, Transform transform)
        {
            _blockName = blockName;
            _transform = transform;
        }

        /// <summary>
        /// Returns null, without throwing, for a null wrapper, a null instance, a missing
        /// definition or a blank name, so callers must check the result before baking.
        /// </summary>
        public static BakableInstanceReference Create(GH_InstanceReference goo)
        {
            if (goo == null)
                return null;

            if (goo.Value == null)
                return null;

            ModelContentName? name = goo.InstanceDefinition?.Name;
            string blockName = name.HasValue ? (string)name.GetValueOrDefault() : null;

            if (string.IsNullOrWhiteSpace(blockName))
                return null;

            return new BakableInstanceReference(blockName, goo.Value.Xform);
        }

        public List<IObjectId> BakeToAutocad(
            IAutocadTransactionManager autocadTransactionManager,
            IBakingComponent bakingComponent,
            IBakeSettings settings = null)
        {
            // The wrapper type is required because only it exposes Database, which the block table
            // lookup below needs.
            var manager = autocadTransactionManager as AutocadTransactionManagerWrapper;
            if (manager == null)
            {
                throw new InvalidOperationException(
                    "The AutoCAD transaction manager does not expose a target database");
            }

            var transaction = InteropConverter.Unwrap(autocadTransactionManager);
            var database = manager.Database;
            var modelSpace = InteropConverter.Unwrap(autocadTransactionManager.GetModelSpace(true));

            var blockTable = (BlockTable)transaction.GetObject(database.BlockTableId, OpenMode.ForRead);
            if (!blockTable.Has(_blockName))
            {
                throw new InvalidOperationException(
                    "目标文档中不存在块定义“" + _blockName + "”，无法烘焙图块引例");
            }

            var definitionId = blockTable[_blockName];
            var definition = (BlockTableRecord)transaction.GetObject(definitionId, OpenMode.ForRead);
            // Layout records such as model or paper space also live in the block table, so a
            // matching name alone does not prove it is an insertable block.
            if (definition.IsLayout)
            {
                throw new InvalidOperationException(
                    "“" + _blockName + "”是布局空间记录，不能作为块定义烘焙");
            }

            // The origin insertion point is a placeholder, since the BlockTransform set next
            // replaces position, rotation and scale.
            var reference = new BlockReference(Autodesk.AutoCAD.Geometry.Point3d.Origin, definitionId);
            try
            {
                reference.BlockTransform = ToCadMatrix(_transform);
                // Database defaults are set before ApplySettings, so any layer, color or linetype
                // given in the settings overrides them rather than being overwritten.
                reference.SetDatabaseDefaults(database);

                ObjectId entityId = modelSpace.AppendEntity(reference);
                // The entity is appended to model space before it is registered with the
                // transaction, and attributes are added only after both steps.
                transaction.AddNewlyCreatedDBObject(reference, true);
                ApplySettings(settings, reference);

                if (definition.HasAttributeDefinitions)
                {
                    foreach (ObjectId attributeDefinitionId in definition)
                    {
                        var attributeDefinition = transaction.GetObject(attributeDefinitionId, OpenMode.ForRead)
                            as AttributeDefinition;
                        if (attributeDefinition == null)
                            continue;

                        var attributeReference = new AttributeReference();
                        // Each attribute is placed with the same block transform, so its text
                        // follows the reference's position, rotation and scale.
                        attributeReference.SetAttributeFromBlock(attributeDefinition, reference.BlockTransform);
                        reference.AttributeCollection.AppendAttribute(attributeReference);
                        transaction.AddNewlyCreatedDBObject(attributeReference, true);
                    }

                    reference.RecordGraphicsModified(true);
                }

                return new List<IObjectId> { new AutocadObjectIdWrapper(entityId) };
            }
            catch
            {
                reference.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Only the translation column goes through UnitConverter, while the rotation and scale
        /// entries are copied unchanged. For example, M03 = 5 becomes
        /// UnitConverter.ToAutoCadLength(5) as the X offset. The bottom row is always 0, 0, 0, 1,
        /// so any projective part of the Rhino transform is dropped.
        /// </summary>
        private static Matrix3d ToCadMatrix(Transform xform)
        {
            return new Matrix3d(new double[]
            {
                xform.M00, xform.M01, xform.M02, UnitConverter.ToAutoCadLength(xform.M03),
                xform.M10, xform.M11, xform.M12, UnitConverter.ToAutoCadLength(xform.M13),
                xform.M20, xform.M21, xform.M22, UnitConverter.ToAutoCadLength(xform.M23),
                0, 0, 0, 1
            });
        }

        /// <summary>
        /// Null settings leave the database defaults in place. Otherwise each property is applied
        /// only when it is set, and an empty layer name counts as unset.
        /// </summary>
        private static void ApplySettings(IBakeSettings settings, Entity entity)
        {
            if (settings == null)
                return;

            if (!string.IsNullOrEmpty(settings.LayerName))
                entity.Layer = settings.LayerName;

            if (settings.Color != null)
                entity.Color = InteropConverter.Unwrap(settings.Color);

            if (settings.LineType != null)
                entity.LinetypeId = InteropConverter.Unwrap(settings.LineType.Id);
        }
    }
}
