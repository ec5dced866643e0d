// Stand-in for RhinoCommon, the API of the CAD program Rhino. Not Rhino: only the members that
// FastRender and its host example call, under RhinoCommon's names. The document holds layers,
// objects on layers and views; plug-ins load from a path and register panels that open on request.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace Rhino
{
    public static class RhinoApp
    {
        public static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>Lets pending UI work run; the stand-in has none.</summary>
        public static void Wait()
        {
        }

        /// <summary>The stand-in's caller is the UI thread, so the method runs at once.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            method.DynamicInvoke(args);
        }
    }

    public sealed class RhinoDoc
    {
        private RhinoDoc()
        {
        }

        public static RhinoDoc ActiveDoc { get; set; }

        /// <summary>A new empty document with no views; it becomes the active document.</summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            return ActiveDoc = new RhinoDoc();
        }

        public LayerTable Layers { get; } = new LayerTable();
        public ObjectTable Objects { get; } = new ObjectTable();
        public ViewTable Views { get; } = new ViewTable();
    }
}

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }
}

namespace Rhino.DocObjects
{
    public class Layer
    {
        public string Name { get; set; }
        public Color Color { get; set; } = Color.Black;
        public bool IsVisible { get; set; } = true;
        public bool IsDeleted { get; internal set; }
        public int Index { get; internal set; } = -1;
    }

    public class ObjectAttributes
    {
        public int LayerIndex { get; set; }
    }

    public class RhinoObject
    {
        public Guid Id { get; } = Guid.NewGuid();
        public ObjectAttributes Attributes { get; internal set; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class LayerTable : IEnumerable<Layer>
    {
        private readonly List<Layer> _layers = new List<Layer>();

        /// <returns>The new layer's index.</returns>
        public int Add(Layer layer)
        {
            layer.Index = _layers.Count;
            _layers.Add(layer);
            return layer.Index;
        }

        public IEnumerator<Layer> GetEnumerator() => _layers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ObjectTable
    {
        private readonly List<RhinoObject> _objects = new List<RhinoObject>();

        public Guid AddPoint(Point3d point, ObjectAttributes attributes)
        {
            var rhinoObject = new RhinoObject { Attributes = new ObjectAttributes { LayerIndex = attributes.LayerIndex } };
            _objects.Add(rhinoObject);
            return rhinoObject.Id;
        }

        /// <returns>The objects on the layer, or null when there are none.</returns>
        public RhinoObject[] FindByLayer(Layer layer)
        {
            var found = _objects.Where(o => o.Attributes.LayerIndex == layer.Index).ToArray();
            return found.Length == 0 ? null : found;
        }
    }

    public sealed class ViewTable
    {
        public RhinoView ActiveView { get; set; }

        /// <summary>A new view whose client area has the size of position.</summary>
        public RhinoView Add(string title, DefinedViewportProjection projection, Rectangle position, bool floating)
        {
            return new RhinoView(position.Size);
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success = 1,
        ErrorShowDialog = 0,
        ErrorNoDialog = -1
    }

    public enum LoadPlugInResult
    {
        Success = 0,
        SuccessAlreadyLoaded = 1,
        ErrorUnknown = 2
    }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage)
        {
            return LoadReturnCode.Success;
        }

        /// <summary>Loads the plug-in assembly at path, creates its PlugIn class and runs OnLoad.</summary>
        public static LoadPlugInResult LoadPlugIn(string path, out Guid plugInId)
        {
            plugInId = Guid.Empty;
            try
            {
                var type = Assembly.LoadFrom(path).GetTypes().First(t => t.IsSubclassOf(typeof(PlugIn)) && !t.IsAbstract);
                var plugIn = (PlugIn)Activator.CreateInstance(type);
                var errorMessage = string.Empty;
                if (plugIn.OnLoad(ref errorMessage) != LoadReturnCode.Success)
                {
                    RhinoApp.WriteLine($"Unable to load {path}: {errorMessage}");
                    return LoadPlugInResult.ErrorUnknown;
                }
                plugInId = type.GUID;
                return LoadPlugInResult.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Unable to load {path}: {ex.GetBaseException().Message}");
                return LoadPlugInResult.ErrorUnknown;
            }
        }
    }
}

namespace Rhino.UI
{
    public static class Panels
    {
        private static readonly Dictionary<Guid, (Type Type, string Caption)> Registered = new Dictionary<Guid, (Type, string)>();
        private static readonly Dictionary<Guid, object> Created = new Dictionary<Guid, object>();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, Icon icon)
        {
            Registered[panelType.GUID] = (panelType, caption);
        }

        /// <summary>Creates the panel the first time it is opened.</summary>
        public static void OpenPanel(Guid panelId)
        {
            if (!Created.ContainsKey(panelId) && Registered.TryGetValue(panelId, out var panel))
            {
                Created[panelId] = Activator.CreateInstance(panel.Type);
            }
        }

        /// <returns>The panel, or null when it was never opened.</returns>
        public static object GetPanel(Guid panelId, RhinoDoc rhinoDoc)
        {
            return Created.TryGetValue(panelId, out var panel) ? panel : null;
        }

        /// <summary>Stand-in only: the caption Rhino shows on the panel's tab.</summary>
        public static string GetPanelCaption(Guid panelId)
        {
            return Registered.TryGetValue(panelId, out var panel) ? panel.Caption : null;
        }
    }
}
