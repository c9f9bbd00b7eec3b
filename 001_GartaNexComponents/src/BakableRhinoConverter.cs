/*
 * Writes the AutoCAD entities converted from a Rhino-convertible object into model space through
 * the caller's transaction manager. BakeToAutocad converts first, sending leaders through a
 * dedicated bake conversion. For each entity it then applies database defaults and any bake
 * settings, appends it to model space and registers it with the transaction. Dimensions also get
 * the database's dimension style and a regenerated layout.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;

using Rhino.Inside.AutoCAD.Core.Interfaces;
using Rhino.Inside.AutoCAD.Interop;
using Dimension = Autodesk.AutoCAD.DatabaseServices.Dimension;

namespace GartaNex.Components
{
    public class BakableRhinoConverter : IAutocadBakeable
    {
        /// <summary>
        /// The conversion source, set once by the constructor and converted again on every bake.
        /// </summary>
        private readonly IRhinoConvertible rhinoConvertible;

        public BakableRhinoConverter(IRhinoConvertible rhinoConvertible)
        {
            this.rhinoConvertible = rhinoConvertible;
        }

        /// <summary>
        /// Null settings leave the entity untouched; an empty layer name, null line type or null
        /// colour each keep the entity's current value, so settings may override only some
        /// properties.
        /// </summary>
        protected void ApplySettings(IBakeSettings settings, Entity entity)
        {
            if (settings == null) return;

            var color = settings.Color;

            if (!string.IsNullOrEmpty(settings.LayerName))
                entity.Layer = settings.LayerName;
            if (settings.LineType != null)
                entity.LinetypeId = settings.LineType.Id.Unwrap();

            if (color != null)
                entity.Color = color.Unwrap();
        }

        public List<IObjectId> BakeToAutocad(
            IAutocadTransactionManager autocadTransactionManager,
            IBakingComponent bakingComponent,
            IBakeSettings settings = null)
        {
            List<IEntity> entities;

            // Leaders go through ConvertForBake instead of the general Convert.
            if (rhinoConvertible is RhinoConvertibleLeader converterLeader)
                entities = converterLeader.ConvertForBake(autocadTransactionManager);
            else
                entities = rhinoConvertible.Convert(autocadTransactionManager);


            var transaction = autocadTransactionManager.Unwrap();
            var modelSpace = autocadTransactionManager.GetModelSpace(true).Unwrap();
            var ids = new List<IObjectId>();

            foreach (var entity in entities)
            {
                var cadEntity = entity.Unwrap();

                // Order matters: the entity is given the database defaults, then the bake
                // settings, so layer, line type and colour from the settings override the
                // defaults; it is added to the transaction once model space holds it.
                // The defaults are applied only when the manager is the concrete wrapper, since
                // the database is reached through it.
                if (autocadTransactionManager is AutocadTransactionManagerWrapper autocadTransactionManagerWrapper)
                    cadEntity.SetDatabaseDefaults(autocadTransactionManagerWrapper.Database);
                ApplySettings(settings, cadEntity);

                // AppendEntity supplies the ObjectId that is wrapped and returned for this entity.
                var objId = modelSpace.AppendEntity(cadEntity);
                transaction.AddNewlyCreatedDBObject(cadEntity, true);

                // The dimension style is assigned after the entity is in the database, and only
                // when the manager exposes it.
                if (cadEntity is Dimension dimension)
                {
                    if (autocadTransactionManager is AutocadTransactionManagerWrapper autocadTransactionManagerWrapper1)
                        dimension.DimensionStyle =
                            autocadTransactionManagerWrapper1.Database.Dimstyle;
                }

                var dimension2 = cadEntity as Dimension;
                if (dimension2 != null)
                {
                    // A failing GenerateLayout is swallowed, so the dimension stays baked and the
                    // loop continues with the remaining entities.
                    try
                    {
                        dimension2.GenerateLayout();
                    }
                    catch
                    {
                    }
                }

                ids.Add(new AutocadObjectIdWrapper(objId));

            }

            // One id per converted entity, in conversion order; the list is empty when conversion
            // yields nothing.
            return ids;
        }
    }
}
