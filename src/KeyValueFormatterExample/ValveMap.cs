/*
 * Models a VMF map as nested classes. The ValveMapNode subclasses hold sections such as world,
 * solids, sides, entities, cameras and cordons. Small classes with a static FromString(string) and
 * a ToString that writes the same layout hold one-line values, which StringConversion recognises
 * through that FromString. EntityInstance adds case-insensitive access to an entity's key values
 * and parses connections from comma-separated text. Float fields are read and written in the
 * invariant culture, so '.' is the decimal point on every machine.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace KeyValueFormatterExample
{
    public class ValveMap : ValveMapNode
    {
        public VersionInfoClass VersionInfo;
        public VisGroupsClass VisGroups;
        public ViewSettingsClass ViewSettings;
        public WorldClass World;
        public List<GroupClass> Group;
        public List<HiddenClass> Hidden;
        public List<EntityInstance> Entity;
        public CamerasClass Cameras;
        public List<CordonClass> Cordon;

        public class ColorClass
        {
            public byte R;
            public byte G;
            public byte B;

            public override string ToString()
            {
                return R.ToString() + " " + G.ToString() + " " + B.ToString();
            }

            /// <summary>
            /// Splits on single spaces, so "255 0 128" gives R 255, G 0, B 128. A double space
            /// makes an empty part and Convert.ToByte throws; a value above 255 also throws.
            /// </summary>
            public static ColorClass FromString(string text)
            {
                string[] parts = text.Split(new char[] { ' ' });
                var color = new ColorClass();
                color.R = Convert.ToByte(parts[0]);
                color.G = Convert.ToByte(parts[1]);
                color.B = Convert.ToByte(parts[2]);
                return color;
            }
        }

        public class VectorClass
        {
            public float x;
            public float y;
            public float z;

            public override string ToString()
            {
                return x.ToString(CultureInfo.InvariantCulture) + " " + y.ToString(CultureInfo.InvariantCulture) + " " + z.ToString(CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// Empty parts are dropped, so "0  0 64" gives 0, 0, 64. Text starting with "[" or
            /// whose third part ends with "]" is refused, so a bracketed value isn't read as a
            /// plain vector. Fewer than three parts throws IndexOutOfRangeException.
            /// </summary>
            public static VectorClass FromString(string text)
            {
                string[] parts = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var vector = new VectorClass();
                if (parts[0].StartsWith("[") || parts[2].EndsWith("]"))
                {
                    throw new ApplicationException("Was expecting a vector, but received a bracketed vector. Check the format definition.");
                }
                vector.x = Convert.ToSingle(parts[0], CultureInfo.InvariantCulture);
                vector.y = Convert.ToSingle(parts[1], CultureInfo.InvariantCulture);
                vector.z = Convert.ToSingle(parts[2], CultureInfo.InvariantCulture);
                return vector;
            }
        }

        public class BracketedVectorClass
        {
            public float x;
            public float y;
            public float z;

            public override string ToString()
            {
                return "[" + x.ToString(CultureInfo.InvariantCulture) + " " + y.ToString(CultureInfo.InvariantCulture) + " " + z.ToString(CultureInfo.InvariantCulture) + "]";
            }

            public static BracketedVectorClass FromString(string text)
            {
                // Trim strips brackets only at the ends, so "[1 2 3]" becomes "1 2 3", read as x
                // 1, y 2, z 3. The split keeps empty parts, so the numbers must be single-spaced.
                text = text.Trim(new char[] { '[', ']' });
                string[] parts = text.Split(new char[] { ' ' });
                var vector = new BracketedVectorClass();
                vector.x = Convert.ToSingle(parts[0], CultureInfo.InvariantCulture);
                vector.y = Convert.ToSingle(parts[1], CultureInfo.InvariantCulture);
                vector.z = Convert.ToSingle(parts[2], CultureInfo.InvariantCulture);
                return vector;
            }
        }

        public class VersionInfoClass : ValveMapNode
        {
            public int EditorVersion;
            public int EditorBuild;
            public int MapVersion;
            public int FormatVersion;
            public int Prefab;
        }

        public class VisGroupsClass : ValveMapNode
        {
            public List<VisGroupClass> VisGroup;

            public class VisGroupClass : ValveMapNode
            {
                public string Name;
                public int VisGroupId;
                /// <summary>
                /// Visgroups can nest, each holding its own child list.
                /// </summary>
                public ColorClass Color;
                public List<VisGroupClass> VisGroup;
            }
        }

        public class ViewSettingsClass : ValveMapNode
        {
            public int bSnapToGrid;
            public int bShowGrid;
            public int bShowLogicalGrid;
            public int nGridSpacing;
            public int bShow3DGrid;
        }

        public class EditorClass : ValveMapNode
        {
            public ColorClass Color;
            /// <summary>
            /// The ints marked with ? can be null, which is kept apart from zero; both shown flags
            /// start at 1 unless set otherwise.
            /// </summary>
            public int? VisGroupId;
            public int? GroupId;
            public int? CordonSolid;
            public string LogicalPos;
            public string Comments;
            public int VisGroupShown = 1;
            public int VisGroupAutoShown = 1;
        }

        public class SolidClass : ValveMapNode
        {
            public int ID;
            public List<SideClass> Side;
            public EditorClass Editor;

            public class SideClass : ValveMapNode
            {
                public int ID;
                public PlaneClass Plane;
                public string Material;
                public UVAxisClass UAxis;
                public UVAxisClass VAxis;
                public float Rotation;
                public int LightMapScale;
                public int Smoothing_Groups;
                public DispInfoClass DispInfo;

                public class PlaneClass
                {
                    /// <summary>
                    /// The three points are given as vectors in parentheses; they are private and
                    /// set only by FromString.
                    /// </summary>
                    private VectorClass p0;
                    private VectorClass p1;
                    private VectorClass p2;

                    public override string ToString()
                    {
                        // The whole text is lowercased, which changes letters such as an exponent
                        // "E".
                        return ("(" + p0.ToString() + ") (" + p1.ToString() + ") (" + p2.ToString() + ")").ToLower();
                    }

                    /// <summary>
                    /// The outer parentheses are trimmed and the rest split on ") (", so "(0 0 0)
                    /// (64 0 0) (0 64 0)" yields three vector texts, parsed in order as p0, p1 and
                    /// p2.
                    /// </summary>
                    public static PlaneClass FromString(string text)
                    {
                        text = text.Trim(new char[] { '(', ')' });
                        string[] parts = text.Split(new string[] { ") (" }, StringSplitOptions.None);
                        var plane = new PlaneClass();
                        plane.p0 = VectorClass.FromString(parts[0]);
                        plane.p1 = VectorClass.FromString(parts[1]);
                        plane.p2 = VectorClass.FromString(parts[2]);
                        return plane;
                    }
                }

                public class UVAxisClass
                {
                    public float x;
                    public float y;
                    public float z;
                    public float d;
                    public float s;

                    public override string ToString()
                    {
                        return "[" + x.ToString(CultureInfo.InvariantCulture) + " " + y.ToString(CultureInfo.InvariantCulture) + " " + z.ToString(CultureInfo.InvariantCulture) + " " + d.ToString(CultureInfo.InvariantCulture) + "] " + s.ToString(CultureInfo.InvariantCulture);
                    }

                    /// <summary>
                    /// Brackets become spaces and empty parts are dropped, so "[1 0 0 0] 0.25"
                    /// gives x 1, y 0, z 0, d 0, s 0.25; ToString writes back the same layout.
                    /// </summary>
                    public static UVAxisClass FromString(string text)
                    {
                        text = text.Replace('[', ' ');
                        text = text.Replace(']', ' ');
                        string[] parts = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        var axis = new UVAxisClass();
                        axis.x = Convert.ToSingle(parts[0], CultureInfo.InvariantCulture);
                        axis.y = Convert.ToSingle(parts[1], CultureInfo.InvariantCulture);
                        axis.z = Convert.ToSingle(parts[2], CultureInfo.InvariantCulture);
                        axis.d = Convert.ToSingle(parts[3], CultureInfo.InvariantCulture);
                        axis.s = Convert.ToSingle(parts[4], CultureInfo.InvariantCulture);
                        return axis;
                    }
                }

                public class DispInfoClass : ValveMapNode
                {
                    /// <summary>
                    /// Row sections are kept as raw key and text pairs without parsing; Power
                    /// starts at 4 unless set otherwise.
                    /// </summary>
                    public BracketedVectorClass StartPosition;
                    public int Flags;
                    public float Elevation;
                    public int SubDiv;
                    public List<KeyValuePair<string, string>> Normals;
                    public List<KeyValuePair<string, string>> Distances;
                    public List<KeyValuePair<string, string>> Offsets;
                    public List<KeyValuePair<string, string>> Offset_Normals;
                    public List<KeyValuePair<string, string>> Alphas;
                    public List<KeyValuePair<string, string>> Triangle_Tags;
                    public List<KeyValuePair<string, string>> Allowed_Verts;
                    public int Power = 4;
                }
            }
        }

        public class WorldClass : ValveMapNode
        {
            public int ID;
            public int MapVersion;
            public string ClassName;
            public string DetailMaterial;
            public string DetailVBSP;
            public int MaxPropScreenWidth;
            public string SkyName;
            /// <summary>
            /// These are the raw key values of the world section, kept as text pairs.
            /// </summary>
            public List<KeyValuePair<string, string>> KeyValues;
            public bool? StartDark;
            public List<HiddenClass> Hidden;
            public List<SolidClass> Solid;
            public List<GroupClass> Group;
        }

        public class GroupClass : ValveMapNode
        {
            public int ID;
            public EditorClass Editor;
        }

        public class HiddenClass : ValveMapNode
        {
            /// <summary>
            /// Unlike most list fields here, these start empty rather than null.
            /// </summary>
            public List<SolidClass> Solid = new List<SolidClass>();
            public List<EntityInstance> Entity = new List<EntityInstance>();
        }

        [Serializable]
        public class EntityInstance : ValveMapNode
        {
            public int ID;
            public string Classname;
            public List<HiddenClass> Hidden;
            public int? SpawnFlags;
            public List<KeyValuePair<string, string>> KeyValues;
            public VectorClass Origin;
            public List<KeyValuePair<string, IOConnectionClass>> Connections;
            public List<SolidClass> Solid;
            public EditorClass Editor;

            /// <summary>
            /// Class name and name are joined by a space; a missing name leaves a trailing space.
            /// </summary>
            public override string ToString()
            {
                return GetClassName() + " " + GetName();
            }

            /// <summary>
            /// Null when the entity has no "targetname" or no key values at all.
            /// </summary>
            public string GetName()
            {
                return GetKeyValue("targetname");
            }

            public void SetName(string newName)
            {
                SetKeyValue("targetname", newName);
            }

            public int GetID()
            {
                return ID;
            }

            public void SetID(int newValue)
            {
                ID = newValue;
            }

            public string GetClassName()
            {
                return Classname;
            }

            /// <summary>
            /// Returns the first entry whose key matches in any case, or null if none matches.
            /// </summary>
            public string GetKeyValue(string name)
            {
                name = name.ToLower();
                if (KeyValues == null)
                {
                    return null;
                }
                foreach (var kv in KeyValues)
                {
                    if (kv.Key.ToLower() == name)
                    {
                        return kv.Value;
                    }
                }
                return null;
            }

            /// <summary>
            /// Every entry with that key in any case is removed and one new entry is appended. The
            /// key therefore moves to the end and takes the spelling given here. The list is
            /// created if it was null.
            /// </summary>
            public void SetKeyValue(string name, string value)
            {
                RemoveKeyValueEntries(name);
                if (KeyValues == null)
                {
                    KeyValues = new List<KeyValuePair<string, string>>();
                }
                KeyValues.Add(new KeyValuePair<string, string>(name, value));
            }

            /// <summary>
            /// After RemoveAt, the index steps back so the entry that shifted into place is
            /// checked. For keys "a", "A", "b" and name "a", the first two are removed and "b"
            /// stays.
            /// </summary>
            public void RemoveKeyValueEntries(string name)
            {
                if (KeyValues == null)
                {
                    return;
                }
                name = name.ToLower();
                for (int i = 0; i < KeyValues.Count; i++)
                {
                    if (KeyValues[i].Key.ToLower() == name)
                    {
                        KeyValues.RemoveAt(i--);
                    }
                }
            }

            /// <summary>
            /// Matches in any case, like GetKeyValue, and is false when KeyValues is null.
            /// </summary>
            public bool HasKeyValue(string name)
            {
                if (KeyValues == null)
                {
                    return false;
                }
                foreach (var kv in KeyValues)
                {
                    if (kv.Key.ToLower() == name.ToLower())
                    {
                        return true;
                    }
                }
                return false;
            }

            public void RemoveIOLinkByIndex(int index)
            {
                Connections.RemoveAt(index);
            }

            /// <summary>
            /// Two entities are equal when ID, name and class name match, with names and class
            /// names compared case-sensitively; a null name equals only a null name.
            /// </summary>
            public override bool Equals(object obj)
            {
                var other = obj as EntityInstance;
                if (other == null)
                {
                    return false;
                }
                return other.GetID() == GetID() && other.GetName() == GetName() && other.GetClassName() == GetClassName();
            }

            [Serializable]
            public class IOConnectionClass
            {
                public string TargetEntityNameOrClass;
                public string TargetEntityInput;
                public string ParameterOverride;
                public float TriggerDelay;
                public int NumberOfTimesToFire;

                /// <summary>
                /// Always writes five comma-separated fields, so a connection read from four fields
                /// is written with a fifth field of 0.
                /// </summary>
                public override string ToString()
                {
                    return TargetEntityNameOrClass + "," + TargetEntityInput + "," + ParameterOverride + "," + TriggerDelay.ToString(CultureInfo.InvariantCulture) + "," + NumberOfTimesToFire.ToString(CultureInfo.InvariantCulture);
                }

                /// <summary>
                /// Example: "relay1,Trigger,,0.5,-1" gives target "relay1", input "Trigger", an
                /// empty parameter, delay 0.5 and -1 times. A comma inside any field shifts the
                /// fields or throws.
                /// </summary>
                public static IOConnectionClass FromString(string text)
                {
                    var connection = new IOConnectionClass();
                    string[] parts = text.Split(new char[] { ',' });
                    // Four or five fields are accepted; three or six throw FormatException before
                    // any field is parsed.
                    if (parts.Length < 4 || parts.Length > 5)
                    {
                        throw new FormatException("IO Connection should have at least 4 parameters, and normally 5");
                    }
                    connection.TargetEntityNameOrClass = parts[0];
                    connection.TargetEntityInput = parts[1];
                    connection.ParameterOverride = parts[2];
                    connection.TriggerDelay = Convert.ToSingle(parts[3], CultureInfo.InvariantCulture);
                    // With only four fields, NumberOfTimesToFire keeps its default of 0.
                    if (parts.Length == 5)
                    {
                        connection.NumberOfTimesToFire = Convert.ToInt32(parts[4], CultureInfo.InvariantCulture);
                    }
                    return connection;
                }

                /// <summary>
                /// Only the target is compared case-insensitively; input and parameter must match
                /// exactly.
                /// </summary>
                public override bool Equals(object obj)
                {
                    var other = obj as IOConnectionClass;
                    if (other == null)
                    {
                        return false;
                    }
                    return TargetEntityNameOrClass.ToLower() == other.TargetEntityNameOrClass.ToLower()
                        && TargetEntityInput == other.TargetEntityInput
                        && ParameterOverride == other.ParameterOverride
                        && TriggerDelay == other.TriggerDelay
                        && NumberOfTimesToFire == other.NumberOfTimesToFire;
                }
            }
        }

        public class CamerasClass : ValveMapNode
        {
            public int ActiveCamera;
            public List<CameraClass> Camera;

            public class CameraClass : ValveMapNode
            {
                public BracketedVectorClass Position;
                public BracketedVectorClass Look;
            }
        }

        public class CordonClass : ValveMapNode
        {
            public ParethesizedVectorClass Mins;
            public ParethesizedVectorClass Maxs;
            public bool Active;

            public class ParethesizedVectorClass
            {
                public float x;
                public float y;
                public float z;

                public override string ToString()
                {
                    return "(" + x.ToString(CultureInfo.InvariantCulture) + " " + y.ToString(CultureInfo.InvariantCulture) + " " + z.ToString(CultureInfo.InvariantCulture) + ")";
                }

                /// <summary>
                /// Parentheses are trimmed from the ends and empty parts dropped, so "(-1024 -1024
                /// -1024)" gives -1024 for all three coordinates.
                /// </summary>
                public static ParethesizedVectorClass FromString(string text)
                {
                    text = text.Trim(new char[] { '(', ')' });
                    string[] parts = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    var vector = new ParethesizedVectorClass();
                    vector.x = Convert.ToSingle(parts[0], CultureInfo.InvariantCulture);
                    vector.y = Convert.ToSingle(parts[1], CultureInfo.InvariantCulture);
                    vector.z = Convert.ToSingle(parts[2], CultureInfo.InvariantCulture);
                    return vector;
                }
            }
        }
    }
}
