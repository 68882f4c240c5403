/*
 * Builds one text report of the crowd-seating state and writes it to a file under Plugin.DataDir
 * named with the time of day. Write walks the seats controller, then each stand's components and
 * its seat- or locator-named descendants with their meshes, then every loaded type named
 * SeatPlacementConfig. Obj prints objects property by property and recurses. Cast gives it the
 * concrete wrapper of each component, and Count and Item read collections without knowing their
 * types. Each step catches its own failures so a partial report is still written, and an outer
 * failure only logs a warning.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace FM27StadiumMod
{
    /// <summary>
    /// Dump of the crowd-seat system: writes a report of the seats controller,
    /// every stand Transform with its components, all seat-like descendants and
    /// any SeatPlacementConfig types so the geometry can be replicated.
    /// </summary>
    internal static class SeatDump
    {
        public static void Write(object stadium, object seatsController, Transform[] stands)
        {
            try
            {
                var sb = new StringBuilder();
                // Stamps the report with Time.frameCount, the same counter SeatProbe prints in its
                // log lines, so a dump can be lined up with the state changes logged around it.
                sb.AppendLine($"frame {Time.frameCount}");

                sb.AppendLine("== crowd seats controller");
                // Depth 0 with a limit of 3: Obj only recurses into interesting members, and stops
                // expanding once depth reaches 3.
                Obj(sb, seatsController, 0, 3);

                int idx = 0;
                foreach (Transform stand in stands)
                {
                    if (stand == null) continue;
                    // idx advances only for non-null stands, so stands [top, null, left] are
                    // numbered 0 and 1.
                    sb.AppendLine($"== stand {idx++}: {stand.name}");
                    foreach (var comp in stand.GetComponents<Component>())
                    {
                        if (comp == null) continue;
                        string type = comp.GetIl2CppType().FullName;
                        if (type.StartsWith("UnityEngine.Transform")) continue;
                        sb.AppendLine($"-- component {type}");
                        // Cast rebinds the component so reflection sees the concrete type's
                        // properties rather than only those of Component.
                        Obj(sb, Cast(comp), 1, 3);
                    }

                    // all descendants whose name looks like a seat or locator, including inactive ones
                    foreach (var child in stand.GetComponentsInChildren<Transform>(true))
                    {
                        if (child == null) continue;
                        string n = child.name;
                        // The filter is case-insensitive and either word is enough, so
                        // "SeatingBlock" and "crowdLocator_3" both pass. The search includes
                        // inactive objects, which is why activeSelf is printed.
                        if (n.IndexOf("seat", StringComparison.OrdinalIgnoreCase) < 0 &&
                            n.IndexOf("locator", StringComparison.OrdinalIgnoreCase) < 0) continue;
                        // position, rotation and lossyScale are world-space values, so entries
                        // from different stands can be compared directly.
                        sb.AppendLine($"   child '{n}' active={child.gameObject.activeSelf} pos={child.position} rot={child.rotation.eulerAngles} scale={child.lossyScale} parent='{child.parent?.name}' children={child.childCount}");
                        var mf = child.GetComponent<MeshFilter>();
                        var mesh = mf != null ? mf.sharedMesh : null;
                        if (mesh != null)
                        {
                            sb.AppendLine($"      mesh '{mesh.name}' readable={mesh.isReadable} verts={mesh.vertexCount} subMeshes={mesh.subMeshCount} bounds={mesh.bounds.center}/{mesh.bounds.size}");
                            // first few vertices in world space - enough to see the seat orientation
                            if (mesh.isReadable && mesh.vertexCount > 0)
                            {
                                // Both arrays are fetched once, outside the loop, because each
                                // property access returns a fresh array copy.
                                var verts = mesh.vertices;
                                var normals = mesh.normals;
                                // At most 8 vertices are printed. A normal is appended only when
                                // the normals array has an entry at that index, so a mesh without
                                // normals gives position-only lines.
                                for (int i = 0; i < Math.Min(8, verts.Length); i++)
                                    sb.AppendLine($"        v{i} {child.TransformPoint(verts[i])}" + (normals != null && normals.Length > i ? $" n {child.TransformDirection(normals[i])}" : ""));
                            }
                        }
                    }
                }

                // Any SeatPlacementConfig type: its static string properties and loaded instances.
                try
                {
                    // Types are matched by simple name across every loaded assembly, so a
                    // SeatPlacementConfig in any namespace qualifies, and each match gets its own
                    // section.
                    foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
                    foreach (Type t in SafeTypes(asm))
                    {
                        if (t.Name != "SeatPlacementConfig") continue;
                        sb.AppendLine($"== {t.FullName}");
                        foreach (var p in t.GetProperties(BindingFlags.Public | BindingFlags.Static))
                        {
                            // Only string-typed static properties are printed. A throwing getter
                            // skips that one property.
                            try { if (p.PropertyType == typeof(string)) sb.AppendLine($"  static {p.Name} = {p.GetValue(null)}"); } catch { }
                        }
                        // Instances are listed only for UnityEngine.Object subclasses, because
                        // FindObjectsOfTypeAll needs a Unity object type. It also returns inactive
                        // objects and loaded assets.
                        if (typeof(UnityEngine.Object).IsAssignableFrom(t))
                        {
                            foreach (var inst in Resources.FindObjectsOfTypeAll(Il2CppType.From(t)))
                            {
                                // Wraps the native pointer in t through its IntPtr constructor, as
                                // Cast does. If t has none, this throws into the inner catch, and
                                // the section ends with a "config:" line.
                                var obj = Activator.CreateInstance(t, new object[] { inst.Pointer });
                                sb.AppendLine($"  instance '{inst.name}'");
                                Obj(sb, obj, 2, 3);
                            }
                        }
                    }
                }
                catch (Exception e) { sb.AppendLine("config: " + e.Message); }

                // The name carries only hours, minutes and seconds, so a second dump in the same
                // second gets the same path and replaces the first.
                string path = Path.Combine(Plugin.DataDir, $"research_seats_{DateTime.Now:HHmmss}.txt");
                File.WriteAllText(path, sb.ToString());
                Plugin.Logger.LogInfo($"[seats] data dump written: {path}");
            }
            catch (Exception e) { Plugin.Logger.LogWarning($"[seats] dump: {e.Message}"); }
        }

        private static Type[] SafeTypes(Assembly a)
        {
            // If an assembly only partly loads, the types that did load are kept. Any other
            // failure yields no types, so one bad assembly cannot abort the scan.
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return Array.FindAll(e.Types, x => x != null); } catch { return Array.Empty<Type>(); }
        }

        /// <summary>Components come back as plain UnityEngine.Component wrappers;
        /// rebind to the real Il2Cpp type via Pointer so we can read its members.</summary>
        private static object Cast(Component c)
        {
            try
            {
                // The Il2Cpp full name is tried as a managed type name as is, then with an
                // "Il2Cpp" prefix, so "A.B" is looked up as "A.B" and then "Il2CppA.B".
                string type = c.GetIl2CppType().FullName;
                foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var t = asm.GetType(type) ?? asm.GetType("Il2Cpp" + type);
                    if (t == null) continue;
                    var ctor = t.GetConstructor(new[] { typeof(IntPtr) });
                    // The first matching type with an IntPtr constructor wins. If none is found,
                    // or a step throws, the original Component wrapper is returned.
                    if (ctor != null) return ctor.Invoke(new object[] { c.Pointer });
                }
            }
            catch { }
            return c;
        }

        /// <summary>
        /// These names are skipped at every depth. They are wrapper plumbing or generic
        /// GameObject/Component members that would repeat on every object.
        /// </summary>
        private static readonly string[] Skip =
            { "Pointer", "ObjectClass", "WasCollected", "gameObject", "transform", "tag", "name", "hideFlags", "useGUILayout", "runInEditMode", "destroyCancellationToken" };

        /// <summary>
        /// Lines are indented two spaces per depth level. Values that are null, primitive, strings,
        /// enums, Vector2, Vector3 or Color print on one line. Other values print their type name,
        /// plus a count when they are collections. Deeper expansion happens only for interesting
        /// names below max depth.
        /// </summary>
        private static void Obj(StringBuilder sb, object o, int depth, int max)
        {
            string pad = new string(' ', depth * 2);
            if (o == null) { sb.AppendLine(pad + "null"); return; }
            var type = o.GetType();
            foreach (var p in type.GetProperties())
            {
                if (Array.IndexOf(Skip, p.Name) >= 0) continue;
                // Indexers are skipped because GetValue would need index arguments.
                if (p.GetIndexParameters().Length != 0) continue;
                object v;
                try { v = p.GetValue(o); } catch { continue; }
                var pt = p.PropertyType;
                string tn = pt.Name;
                if (v == null) { sb.AppendLine($"{pad}{p.Name} ({tn}) = null"); continue; }
                if (pt.IsPrimitive || v is string || pt.IsEnum || v is Vector3 || v is Vector2 || v is Color)
                {
                    sb.AppendLine($"{pad}{p.Name} ({tn}) = {v}");
                    continue;
                }
                int cnt = Count(v);
                sb.AppendLine($"{pad}{p.Name} ({tn})" + (cnt >= 0 ? $" count={cnt}" : ""));
                // A name is interesting if it contains one of these words in any case, or is
                // exactly "Result".
                bool interesting = p.Name.IndexOf("seat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name.IndexOf("locator", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name.IndexOf("group", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name.IndexOf("data", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name.IndexOf("stand", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name == "Result" || p.Name.IndexOf("location", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                   p.Name.IndexOf("buffer", StringComparison.OrdinalIgnoreCase) >= 0;
                // The summary line for the property is already written, so at the limit only
                // deeper expansion is dropped. From a depth-0 call, a first element printed at
                // depth 2 can still expand to depth 3, and no further.
                if (depth >= max) continue;
                if (interesting)
                {
                    if (cnt > 0)
                    {
                        // Only element 0 of a non-empty collection is expanded, two levels deeper,
                        // so large seat buffers stay a single sample.
                        object first = Item(v, 0);
                        if (first != null) { sb.AppendLine($"{pad}  [0] ({first.GetType().Name})"); Obj(sb, first, depth + 2, max); }
                    }
                    else if (cnt < 0 && !(v is UnityEngine.Object)) Obj(sb, v, depth + 1, max);
                    else if (cnt < 0 && v is ScriptableObject) Obj(sb, v, depth + 1, max);
                }
            }
        }

        /// <summary>
        /// Returns the ICollection count, or else an int property named Count or Length. A Count
        /// property of another type stops the search without trying Length. -1 means no count could
        /// be read, which Obj treats as "not a collection".
        /// </summary>
        private static int Count(object v)
        {
            try
            {
                if (v is System.Collections.ICollection c) return c.Count;
                var p = (v.GetType().GetProperty("Count") ?? v.GetType().GetProperty("Length"));
                if (p != null && p.PropertyType == typeof(int)) return (int)p.GetValue(v);
            }
            catch { }
            return -1;
        }

        private static object Item(object v, int i)
        {
            try
            {
                // Uses the IList indexer, or else a reflected "Item" indexer with an int argument.
                // Returns null when neither exists or the read throws, including when the index is
                // out of range.
                if (v is System.Collections.IList l) return l[i];
                var ix = v.GetType().GetProperty("Item");
                if (ix != null) return ix.GetValue(v, new object[] { i });
            }
            catch { }
            return null;
        }
    }
}
