// Stand-in for the SolidWorks interop assemblies (the CAD system's COM types). It holds only the
// interfaces, members and enum names that SolidWorksConnectionService calls, so that the program
// compiles here; nothing implements them, since no SolidWorks runs on this platform. Enum values
// are simply declared in order.
namespace SolidWorks.Interop.sldworks
{
    public interface SldWorks
    {
        bool Visible { get; set; }
        ModelDoc2 IActiveDoc2 { get; }
        ModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings);
    }

    public interface ModelDoc2
    {
        int GetType();
        void ClearSelection2(bool all);
        void GraphicsRedraw2();
        string GetPathName();
        string GetTitle();
        SketchManager SketchManager { get; }
    }

    public interface SketchManager
    {
        Sketch ActiveSketch { get; }
    }

    public interface Sketch
    {
        object GetSketchSegments();
        object GetReferenceEntity(ref int type);
    }

    public interface SketchSegment
    {
        int GetType();
        bool ConstructionGeometry { get; set; }
    }

    public interface SketchArc
    {
        object GetCenterPoint2();
        object GetStartPoint2();
        object GetEndPoint2();
        double GetRadius();
    }

    public interface SketchPoint
    {
        double X { get; set; }
        double Y { get; set; }
        double Z { get; set; }
    }

    public interface Feature
    {
        string Name { get; set; }
        bool Select2(bool append, int mark);
    }

    public interface Dimension
    {
        int GetType();
        double SystemValue { get; set; }
        string GetNameForSelection();
        string Name { get; set; }
    }

    public interface DisplayDimension
    {
        object GetDimension();
    }

    public interface PartDoc
    {
        object GetBodies2(int bodyType, bool visibleOnly);
    }

    public interface Face2
    {
        object GetSurface();
        double GetArea();
        object GetBox();
    }

    public interface Entity
    {
        bool Select4(bool append, SelectData data);
    }

    public interface SelectData
    {
    }

    public interface Surface
    {
        bool IsPlane();
        bool IsCylinder();
        bool IsCone();
        bool IsSphere();
    }
}

namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e
    {
        /// <summary>
        /// swDocPART is 0 in this stub. In the SolidWorks interop it is 1, after swDocNONE, so
        /// numeric document types differ.
        /// </summary>
        swDocPART,
        swDocASSEMBLY,
        swDocDRAWING,
    }

    public enum swOpenDocOptions_e
    {
        swOpenDocOptions_Silent,
    }

    public enum swSketchSegments_e
    {
        swSketchARC,
    }

    public enum swSelectType_e
    {
        swSelDATUMPLANES,
    }

    public enum swBodyType_e
    {
        swAllBodies,
    }

    public enum swDimensionParamType_e
    {
        swDimensionParamTypeDoubleAngular,
    }
}
