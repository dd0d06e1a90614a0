/*
 * Converts between Revit geometry types (XYZ, Transform, ClipPlane) and CLI or System.Numerics
 * vectors and matrices, and adds dictionary lookups that fall back to a default.
 * RefCountingDictionary lets several keys share one RefCounted wrapper when their values are the
 * same instance, so the cleanup action runs once, when the last key holding that object is
 * removed. PointCloudUtils finds a point cloud's local-to-reference transform, trying stored point
 * cloud data first and then the engine's access objects, keyed by instance name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Autodesk.Revit.UI;
using System.Net.Http;
using Autodesk.Revit.DB;
using CLI;

namespace GarriVik;

public static class DictionaryExtensions
{
    /// <summary>
    /// A missing key returns default(TValue), which is null for reference types. A null dictionary
    /// throws ArgumentNullException instead of returning the default.
    /// </summary>
    public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
    {
        if (dictionary == null)
            throw new System.ArgumentNullException(nameof(dictionary));
        
        return dictionary.TryGetValue(key, out TValue value) ? value : default;
    }

    /// <summary>
    /// The caller's defaultValue is used only when the key is absent. A key that is present but
    /// stores default(TValue) still returns that stored value.
    /// </summary>
    public static TValue GetValueOrDefault<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue)
    {
        if (dictionary == null)
            throw new System.ArgumentNullException(nameof(dictionary));
        
        return dictionary.TryGetValue(key, out TValue value) ? value : defaultValue;
    }
}


//---------------------------------------------------------------------
public static class ConvertExtensions
{
    public static CLI.Vector3 ToVector3(this UIComponents.Vec3 vec)
    {
        return new CLI.Vector3(vec.X, vec.Y, vec.Z);
    }

    public static CLI.Vector3 ToVector3(this Autodesk.Revit.DB.XYZ vec)
    {
        return new CLI.Vector3(vec.X, vec.Y, vec.Z);
    }

    public static XYZ ToXYZ(this CLI.Vector3 vec)
    {
        return new XYZ(vec.X, vec.Y, vec.Z);
    }

    public static HalfSpace ToHalfSpace(this Autodesk.Revit.DB.DirectContext3D.ClipPlane clipPlane)
    {
        return new HalfSpace(clipPlane.Origin.ToVector3(), clipPlane.Normal.ToVector3());
    }

    //---------------------------------------------------------------------
    public static System.Numerics.Matrix4x4 ToMatrix(this Autodesk.Revit.DB.Transform transform)
    {
        // The basis vectors become rows 1–3 and the origin becomes row 4, which suits
        // System.Numerics' row-vector convention (point times matrix). A translation of (10, 0, 0)
        // therefore lands in M41 = 10. The doubles are narrowed to float, so large coordinates
        // lose precision.
        var b0 = transform.BasisX;
        var b1 = transform.BasisY;
        var b2 = transform.BasisZ;
        var o  = transform.Origin;
        return new System.Numerics.Matrix4x4((float)b0[0], (float)b0[1], (float)b0[2], 0,
                                             (float)b1[0], (float)b1[1], (float)b1[2], 0,
                                             (float)b2[0], (float)b2[1], (float)b2[2], 0,
                                             (float)o[0],  (float)o[1],  (float)o[2], 1);
    }

    //---------------------------------------------------------------------

    public static Autodesk.Revit.DB.Transform ToTransform(this Matrix4x4 mat)
    {
        // Reverses ToMatrix by reading rows 1–3 back as basis vectors and row 4 as the origin. The
        // fourth column (M14, M24, M34, M44) is ignored.
        var t = Autodesk.Revit.DB.Transform.Identity;
        t.BasisX = new XYZ((double)mat.M11, (double)mat.M12, (double)mat.M13);
        t.BasisY = new XYZ((double)mat.M21, (double)mat.M22, (double)mat.M23);
        t.BasisZ = new XYZ((double)mat.M31, (double)mat.M32, (double)mat.M33);
        t.Origin = new XYZ((double)mat.M41, (double)mat.M42, (double)mat.M43);
        return t;

    }

    //---------------------------------------------------------------------

    public static Autodesk.Revit.DB.Transform ToTransform(this Matrix44 mat)
    {
        // Matrix44 is read by columns: columns 1–3 become the basis vectors and column 4 becomes
        // the origin. This is the transpose of the Matrix4x4 layout above, matching a
        // column-vector convention.
        var t = Autodesk.Revit.DB.Transform.Identity;
        t.BasisX = new XYZ(mat.m11, mat.m21, mat.m31);
        t.BasisY = new XYZ(mat.m12, mat.m22, mat.m32);
        t.BasisZ = new XYZ(mat.m13, mat.m23, mat.m33);
        t.Origin = new XYZ(mat.m14, mat.m24, mat.m34);
        return t;

    }

    //---------------------------------------------------------------------
    public static Autodesk.Revit.DB.Transform ToFeet(this Transform trafoInMeters)
    {
        // Works on a copy and scales only the origin by Globals.ScaleMetersToFeet. Basis vectors
        // are unitless directions, so they stay unchanged and rotation is preserved. The input
        // origin must be in meters.
        var trafoInFeet = new Transform(trafoInMeters);
        trafoInFeet.Origin *= Globals.ScaleMetersToFeet;
        return trafoInFeet;
    }



}


//---------------------------------------------------------------------
public class RefCounted<T> where T : class
{
    private readonly T resource;
    /// <summary>
    /// Starts at zero, so the owner must call AddRef before the first Release. Cleanup runs only
    /// when Release brings the count to exactly zero.
    /// </summary>
    private int refCount;
    private readonly System.Action<T> cleanup;

    public RefCounted(T resource, System.Action<T> cleanup)
    {
        this.resource = resource ?? throw new System.ArgumentNullException(nameof(resource));
        this.cleanup  = cleanup ?? throw new System.ArgumentNullException(nameof(cleanup));
        refCount = 0;
    }

    public T Resource => resource;

    public void AddRef() => refCount++;

    public void Release()
    {
        refCount--;
        if (refCount == 0)
        {
            cleanup(resource);
        }
    }
}

//---------------------------------------------------------------------
public class RefCountingDictionary<TKey, TValue> where TValue : class
{
    private readonly System.Action<TValue> cleanup;
    /// <summary>
    /// Each key maps to a wrapper, and keys whose values are the same instance share that wrapper.
    /// Its count equals the number of such keys.
    /// </summary>
    private readonly Dictionary<TKey, RefCounted<TValue>> dict = new();

    public RefCountingDictionary(System.Action<TValue> cleanup)
    {
        this.cleanup = cleanup ?? throw new System.ArgumentNullException(nameof(cleanup));
    }

    public void Add(TKey key, TValue value)
    {
        // A duplicate key throws before any count changes.
        if (dict.TryGetValue(key, out RefCounted<TValue> rc))
        {
            throw new System.ArgumentException("Key already exists.");
        }

        // Scans every wrapper for the same instance using reference equality, so each Add costs
        // time linear in the entry count. Equal but distinct objects get separate wrappers.
        // Example: Add("a", x) and then Add("b", x) give one wrapper with count 2. Remove("a")
        // drops the count to 1 without cleanup, and Remove("b") then calls cleanup(x).
        var existing = dict.Values.FirstOrDefault(r => ReferenceEquals(r.Resource, value));
        if (existing != null)
        {
            existing.AddRef();
            dict[key] = existing;
        }
        else
        {
            var newRc = new RefCounted<TValue>(value, cleanup);
            newRc.AddRef();
            dict[key] = newRc;
        }
    }

    public void Remove(TKey key)
    {
        // An unknown key is ignored without error.
        if (dict.TryGetValue(key, out RefCounted<TValue> rc))
        {
            dict.Remove(key);
            rc.Release();
        }
    }

    /// <summary>
    /// Uses the Dictionary indexer, so a missing key throws KeyNotFoundException; use TryGetValue
    /// to avoid that.
    /// </summary>
    public TValue this[TKey key] => dict[key].Resource;

    public bool ContainsKey(TKey key) => dict.ContainsKey(key);

    public bool TryGetValue(TKey key, out TValue value)
    {
        if (dict.TryGetValue(key, out RefCounted<TValue> rc))
        {
            value = rc.Resource;
            return true;
        }
        value = null;
        return false;
    }

    public void Clear()
    {
        // Releases once per key, so a wrapper shared by two keys is released twice, reaches zero
        // and is cleaned up once.
        foreach (var rc in dict.Values)
        {
            rc.Release();
        }
        dict.Clear();
    }

    public IEnumerable<TKey> Keys => dict.Keys;
    /// <summary>
    /// A shared object appears once for each key that holds it.
    /// </summary>
    public IEnumerable<TValue> Values => dict.Values.Select(rc => rc.Resource);

    public IEnumerable<KeyValuePair<TKey, TValue>> AsEnumerable()
    {
        return dict.Select(kvp => new KeyValuePair<TKey, TValue>(kvp.Key, kvp.Value.Resource));
    }
}

//---------------------------------------------------------------------
public static class RevitExtensions
{
    public static long ToLongValue(this ElementId elementId)
    {
        // Converts through the 64-bit Value, so ToElementId(id.ToLongValue()) round-trips.
        return elementId.Value;
    }

    public static ElementId ToElementId(this long elementIdValue)
    {
        return new ElementId(elementIdValue);
    }
}

//---------------------------------------------------------------------
public static class PointCloudUtils
{
    public static Autodesk.Revit.DB.Transform GetReferenceTransform(PointCloudInstance pointCloudInstance)
    {
        // Identity is the result when there is no instance or document, and also when neither
        // lookup below finds a transform.
        var trafoLocalToProject = Autodesk.Revit.DB.Transform.Identity;
        var doc = pointCloudInstance?.Document;
        if(doc == null) return trafoLocalToProject;
        PointCloudPathStorage fileStorage = new();
        // The type element is found through the instance's type id; the as cast yields null if the
        // element is not a PointCloudType.
        PointCloudType element = doc.GetElement(pointCloudInstance.GetTypeId()) as PointCloudType;
        var data                  = fileStorage.RetrievePointCloudData(element);
        if (data != null && data.LocalToReferenceTransform != null)
        {
            trafoLocalToProject = data.LocalToReferenceTransform;
        }
        else
        {
            // The fallback looks up the engine's access object by the instance's Name, and that
            // object supplies a transform already in feet.
            if(PointStreamApp.Instance.PointStreamEngine.AccessObjects.TryGetValue(pointCloudInstance.Name, out var psea))
            {
                trafoLocalToProject = psea.GetTrafoLocalToProjectInFeet();
            }
        }
        return trafoLocalToProject;
    }
}
