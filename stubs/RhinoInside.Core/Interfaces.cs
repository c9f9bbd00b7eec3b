// Stand-in for the Rhino.Inside.AutoCAD framework's interfaces (Rhino.Inside.AutoCAD.Core.Interfaces): plain stand-in, not the real product.
using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Rhino.Inside.AutoCAD.Core;

namespace Rhino.Inside.AutoCAD.Core.Interfaces
{
    // Database objects and their wrappers
    public interface IObjectId { long Value { get; } bool IsValid { get; } bool IsErased { get; } }
    public interface IDbObject : IDisposable { IObjectId Id { get; } Type Type { get; } bool IsValid { get; } IDbObject ShallowClone(); }
    public interface IEntity : IDbObject { string LayerName { get; } }
    public interface IEntitySet : IEnumerable<IEntity> { void Add(IEntity entity); }
    public interface IXRecord { IReadOnlyList<(short TypeCode, object Value)> Data { get; } IXRecord ShallowClone(); }
    public interface IColor { byte Red { get; } byte Green { get; } byte Blue { get; } byte Alpha { get; } bool IsEqualTo(IColor other); }
    public interface IAutocadColor : IColor { }
    public interface IAutocadDatabase { }
    public interface IAutocadBlockTableRecord : IDbObject { }
    public interface IAutocadBlockReference : IEntity { }
    public interface IAutocadLayout : IDbObject { }
    public interface IAutocadLayerTableRecord : IDbObject { string Name { get; } IAutocadColor Color { get; } IObjectId LineTypeId { get; } bool IsLocked { get; } }
    public interface IAutocadLinetypeTableRecord : IDbObject { }
    public interface IAutocadSelectionFilterWrapper { }
    public interface ITypedValueWrapper { }

    public interface IAutocadDocument
    {
        IAutocadTransactionManager CreateTransactionManager();
        IDbObject GetObjectByHandle(long handle);
    }

    public interface IAutocadTransactionManager
    {
        IObjectId LayerTableId { get; }
        IObjectId BlockTableId { get; }
        IAutocadBlockTableRecord GetModelSpace(bool forWrite);
        T PerformTask<T>(Func<T> task, bool lockDocument = true);
    }

    public interface IAutocadGuard { void Run(Action handler, string context); }

    // Document changes and references
    public interface IAutocadDocumentChange : IEnumerable<IDbObject>
    {
        bool DoesEffectObject(IObjectId objectId, bool includeModified);
        IEnumerable<IDbObject> GetAffectedObjects(ChangeType changeType);
    }
    public interface IObjectFilter { IAutocadSelectionFilterWrapper GetSelectionFilter(); bool IsAffectedByChange(IAutocadDocumentChange change); }
    public interface IAutocadReferenceId { IObjectId ObjectId { get; } bool IsValid { get; } string GetSerializedValue(); }
    public interface IGH_AutocadReference { IAutocadReferenceId Reference { get; } }
    public interface IGH_AutocadReferenceDatabaseObject { IDbObject ObjectValue { get; } void GetUpdatedObject(); }
    public interface IReferenceParam
    {
        bool NeedsToBeExpired(IAutocadDocumentChange change, bool includeModified = true);
        void InvalidateAllReferences();
        bool RestoreReferencesAfterDocumentActivated();
    }
    public interface IReferenceComponent { bool NeedsToBeExpired(IAutocadDocumentChange change, bool includeModified = true); }
    public interface IStaleDataTracker { void OnSolveBeginning(); }
    public interface IStaleDataComponent { IStaleDataTracker StaleTracker { get; } }
    public interface ICanvasButton { string Text { get; } void Press(); }

    // Baking
    public interface IBakingComponent { }
    public interface IBakeSettings { string LayerName { get; } IAutocadLinetypeTableRecord LineType { get; } IAutocadColor Color { get; } }
    public interface IAutocadBakeable { List<IObjectId> BakeToAutocad(IAutocadTransactionManager autocadTransactionManager, IBakingComponent bakingComponent, IBakeSettings settings = null); }
    public interface IBrepConverterRequest { Brep BrepToConvert { get; } Func<IBrepConverterResult, bool> Callback { get; } IBakeSettings Settings { get; } }
    public interface IBrepConverterResult { IEntitySet ConvertedSolids { get; } bool Success { get; } }

    // Rhino geometry to AutoCAD entities
    public interface IGeometryPreviewSettings { void ApplyTo(IEntity entity); }
    public interface IRhinoConvertible
    {
        List<IEntity> Convert(IAutocadTransactionManager autocadTransactionManager);
        List<IEntity> Convert(IAutocadTransactionManager autocadTransactionManager, IGeometryPreviewSettings previewSettings);
    }
    public interface IRhinoConvertibleTyped<TRhinoType> : IRhinoConvertible { TRhinoType RhinoGeometry { get; } }
    public interface IRhinoConvertibleFactory { bool MakeConvertible<TRhinoType>(TRhinoType rhinoGeometry, out IRhinoConvertible result) where TRhinoType : GeometryBase; }
    public interface IRhinoConvertibleSet : IEnumerable<IRhinoConvertible> { bool Any { get; } void Add(IRhinoConvertible convertible); }

    // Grasshopper preview
    public interface IGrasshopperPreviewData
    {
        List<Curve> Wires { get; }
        List<Mesh> Meshes { get; }
        List<Point> Points { get; }
        List<TextEntity> Texts { get; }
        List<Dimension> Dimensions { get; }
        List<Leader> Leaders { get; }
    }
    public interface IGrasshopperGeometryExtractor { IGrasshopperPreviewData ExtractPreviewGeometry(IGH_DocumentObject ghDocumentObject); }
    public interface IGH_AutocadGeometryPreview { void DrawAutocadPreview(IGrasshopperPreviewData previewData); }

    // Application and launch
    public interface IStartUpLogger { bool HasError { get; } string GetLastErrorMessage(); void LogError(string message); }
    public interface IAutoCadInstance { IAutocadDocument ActiveDocument { get; } }
    public interface IRhinoInstance { void ValidateRhinoDoc(RhinoInsideMode mode, IStartUpLogger logger); }
    public interface IGrasshopperInstance { void ValidateGrasshopperLibrary(IStartUpLogger logger); }
    public interface IRhinoInsideManager { IAutoCadInstance AutoCadInstance { get; } IRhinoInstance RhinoInstance { get; } IGrasshopperInstance GrasshopperInstance { get; } }
    public interface IRhinoInsideAutoCadApplication { IRhinoInsideManager RhinoInsideManager { get; } void ShowAlertDialog(string message); }
    public interface IRhinoLauncher
    {
        bool IsRhinoCoreLoaded { get; }
        void Launch(RhinoInsideMode mode);
        void WaitForSplashCompletion(int timeoutMs);
        void ShowRhinoWindow();
        void CloseLoadingScreen();
    }
}
