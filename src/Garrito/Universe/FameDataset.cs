/*
 * Serializable data classes that describe a dataset of markets, creators, channels and robots,
 * plus layout and control tuning values. FameDataset is the root and holds arrays of the other
 * record types alongside one FameLayout and one FameControls. Every class carries [Serializable]
 * and exposes only public fields, the shape Unity's serializer and JsonUtility read and write. The
 * classes have no behaviour or validation, so checking what is present is left to the code that
 * reads them.
 */
using System;

namespace Garrito.Universe
{
    [Serializable]
    public sealed class FameMarket
    {
        public string id;
        public string title;
        public string city;
        public string language;
        public string flag;
        /// <summary>
        /// Latitude and longitude are stored as single-precision floats, as the file gives them.
        /// </summary>
        public float lat;
        public float lon;
    }

    [Serializable]
    public sealed class FameCreator
    {
        public string id;
        public string name;
        public string handle;
        public string niche;
        public string audience;
        public string tone;
        public string role;
        public string seg;
        public string portrait;
        /// <summary>
        /// Plain string with no typed link to any other record, so a matching id is not enforced
        /// here.
        /// </summary>
        public string market;
        public int number;
    }

    [Serializable]
    public sealed class FameChannel
    {
        public string id;
        public string name;
        public string symbol;
        public string color;
        public string nativeMark;
    }

    [Serializable]
    public sealed class FameRobot
    {
        /// <summary>
        /// Robots use an integer id, unlike the string ids of the other records.
        /// </summary>
        public int id;
        public string label;
        public string creator;
        public float x;
        public float z;
    }

    /// <summary>
    /// Each array field has no length fixed by its declaration, so readers must check a length
    /// before indexing it.
    /// </summary>
    [Serializable]
    public sealed class FameLayout
    {
        public float[] globeDesktop;
        public float[] globeMobile;
        public float[] studioDesktop;
        public float[] studioMobile;
        public float[] socialsDesktop;
        public float[] socialsMobile;
        public float[] portalDesktop;
        public float[] portalMobile;
        public float[] globeCameraDesktop;
        public float[] globeCameraMobile;
        public float[] labOverviewDesktop;
        public float[] labOverviewMobile;
        public float[] labOverviewTarget;
        public float[] labFloorSize;
        public float[] labFloorPosition;
        /// <summary>
        /// Scalar scale values sit next to the arrays and default to zero when the source data
        /// omits them.
        /// </summary>
        public float globeMobileScale;
        public float studioMobileScale;
        public float socialsMobileScale;
        public float portalMobileScale;
    }

    [Serializable]
    public sealed class FameControls
    {
        public float globeDragRadiansPerPixel;
        public float labDragRadiansPerPixel;
        public float labMinPolar;
        public float labMaxPolar;
        public float labZoomMin;
        public float labZoomMax;
    }

    [Serializable]
    public sealed class FameDataset
    {
        /// <summary>
        /// Carried as a plain number, with no check in this class against any expected value.
        /// </summary>
        public int schemaVersion;
        public string id;
        public FameMarket[] markets;
        public FameCreator[] creators;
        public FameChannel[] channels;
        public FameRobot[] robots;
        public FameLayout layout;
        public FameControls controls;
    }
}
