// Replacement for IxMilia.Dxf (not served): turns DXF group code/value pairs into layers, blocks and entities.
using System.Globalization;
using System.Text;
using IxMilia.Dxf.Entities;

namespace IxMilia.Dxf;

/// <summary>
/// Reads ASCII group code/value pairs into layers, blocks and a subset of entity types. IxMilia.Dxf
/// also loads the header variables, the other tables and the objects; here every section other than
/// TABLES, BLOCKS and ENTITIES is skipped.
/// </summary>
internal sealed class DxfReader
{
    private readonly List<DxfCodePair> _pairs;
    private int _index;

    public DxfReader(List<DxfCodePair> pairs)
    {
        _pairs = pairs;
    }

    public static List<DxfCodePair> ReadPairs(Stream stream)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
        var pairs = new List<DxfCodePair>();
        var lineNumber = 0;
        while (reader.ReadLine() is { } codeLine)
        {
            lineNumber++;
            if (lineNumber == 1 && codeLine.StartsWith("AutoCAD Binary DXF", StringComparison.Ordinal))
            {
                throw new DxfReadException("Binary DXF files are not supported");
            }

            if (string.IsNullOrWhiteSpace(codeLine) && reader.Peek() < 0)
            {
                break;
            }

            if (!int.TryParse(codeLine.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
            {
                throw new DxfReadException($"Expected a group code on line {lineNumber} but found '{codeLine}'");
            }

            var value = reader.ReadLine() ?? throw new DxfReadException($"Missing value for group code {code} on line {lineNumber}");
            lineNumber++;
            pairs.Add(new DxfCodePair(code, value));
            if (code == 0 && value.Trim() == "EOF")
            {
                break;
            }
        }

        return pairs;
    }

    public void Fill(DxfFile file)
    {
        while (_index < _pairs.Count)
        {
            var pair = _pairs[_index];
            if (pair.Code == 0 && pair.Text == "SECTION")
            {
                _index++;
                var name = _index < _pairs.Count && _pairs[_index].Code == 2 ? _pairs[_index++].Text : string.Empty;
                switch (name)
                {
                    case "TABLES":
                        ReadTables(file);
                        break;
                    case "BLOCKS":
                        ReadBlocks(file);
                        break;
                    case "ENTITIES":
                        foreach (var entity in ReadEntities("ENDSEC"))
                            file.Entities.Add(entity);
                        break;
                    default:
                        SkipTo("ENDSEC");
                        break;
                }

                _index++; // ENDSEC
                continue;
            }

            if (pair.Code == 0 && pair.Text == "EOF")
            {
                break;
            }

            _index++;
        }

        var blocks = file.Blocks
            .GroupBy(b => b.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var insert in file.Entities.Concat(file.Blocks.SelectMany(b => b.Entities)).OfType<DxfInsert>())
        {
            if (blocks.TryGetValue(insert.Name, out var block))
                insert.Entities = block.Entities;
        }
    }

    private void SkipTo(string type)
    {
        while (_index < _pairs.Count && !(_pairs[_index].Code == 0 && _pairs[_index].Text == type))
            _index++;
    }

    /// <summary>
    /// Reads the group starting at the current code 0 pair: its type and the pairs up to the next code 0.
    /// </summary>
    private (string Type, List<DxfCodePair> Body) PeekGroup(out int next)
    {
        var type = _pairs[_index].Text;
        var body = new List<DxfCodePair>();
        next = _index + 1;
        while (next < _pairs.Count && _pairs[next].Code != 0)
            body.Add(_pairs[next++]);
        return (type, body);
    }

    private void ReadTables(DxfFile file)
    {
        while (_index < _pairs.Count && !IsGroup("ENDSEC"))
        {
            var (type, body) = PeekGroup(out var next);
            _index = next;
            // Only LAYER entries are kept. IxMilia.Dxf also loads line types, text styles and the
            // other tables.
            if (type != "LAYER")
                continue;

            var layer = new DxfLayer("0");
            foreach (var pair in body)
            {
                switch (pair.Code)
                {
                    case 2:
                        layer.Name = pair.Value;
                        break;
                    case 62:
                        var color = pair.Short;
                        layer.IsLayerOn = color >= 0;
                        layer.Color = DxfColor.FromRawValue(Math.Abs(color));
                        break;
                }
            }

            file.Layers.Add(layer);
        }
    }

    private void ReadBlocks(DxfFile file)
    {
        while (_index < _pairs.Count && !IsGroup("ENDSEC"))
        {
            var (type, body) = PeekGroup(out var next);
            _index = next;
            if (type != "BLOCK")
                continue;

            var block = new DxfBlock();
            double x = 0, y = 0, z = 0;
            foreach (var pair in body)
            {
                switch (pair.Code)
                {
                    case 2: block.Name = pair.Value; break;
                    case 8: block.Layer = pair.Value; break;
                    case 10: x = pair.Double; break;
                    case 20: y = pair.Double; break;
                    case 30: z = pair.Double; break;
                }
            }

            block.BasePoint = new DxfPoint(x, y, z);
            foreach (var entity in ReadEntities("ENDBLK"))
                block.Entities.Add(entity);
            if (IsGroup("ENDBLK"))
            {
                PeekGroup(out next);
                _index = next;
            }

            file.Blocks.Add(block);
        }
    }

    private bool IsGroup(string type) => _index < _pairs.Count && _pairs[_index].Code == 0 && _pairs[_index].Text == type;

    private List<DxfEntity> ReadEntities(string terminator)
    {
        var entities = new List<DxfEntity>();
        while (_index < _pairs.Count && !IsGroup(terminator) && !IsGroup("ENDSEC") && !IsGroup("EOF"))
        {
            if (_pairs[_index].Code != 0)
            {
                _index++;
                continue;
            }

            var (type, body) = PeekGroup(out var next);
            _index = next;
            var entity = CreateEntity(type, body);
            switch (entity)
            {
                case DxfPolyline polyline:
                    while (IsGroup("VERTEX"))
                    {
                        var (_, vertexBody) = PeekGroup(out next);
                        _index = next;
                        polyline.Vertices.Add(ReadVertex(vertexBody));
                    }

                    SkipSeqEnd();
                    break;
                case DxfInsert insert:
                    while (IsGroup("ATTRIB"))
                    {
                        var (_, attributeBody) = PeekGroup(out next);
                        _index = next;
                        insert.Attributes.Add(ReadAttribute(attributeBody));
                    }

                    SkipSeqEnd();
                    break;
            }

            if (entity != null)
                entities.Add(entity);
        }

        return entities;
    }

    private void SkipSeqEnd()
    {
        if (IsGroup("SEQEND"))
        {
            PeekGroup(out var next);
            _index = next;
        }
    }

    private static DxfEntity? CreateEntity(string type, List<DxfCodePair> body)
    {
        // Only the types listed here become entities. Any other type gives null and is dropped, so
        // types such as SOLID, 3DFACE or DIMENSION are lost, though IxMilia.Dxf reads them. SPLINE
        // yields an empty spline with no control points, knots or fit points.
        DxfEntity? entity = type switch
        {
            "POINT" => new DxfModelPoint { Location = ReadPoint(body, 10) },
            "LINE" => new DxfLine { P1 = ReadPoint(body, 10), P2 = ReadPoint(body, 11) },
            "LWPOLYLINE" => ReadLwPolyline(body),
            "POLYLINE" => new DxfPolyline { IsClosed = (Int(body, 70) & 1) != 0 },
            "CIRCLE" => new DxfCircle { Center = ReadPoint(body, 10), Radius = Double(body, 40) },
            "ARC" => new DxfArc { Center = ReadPoint(body, 10), Radius = Double(body, 40), StartAngle = Double(body, 50), EndAngle = Double(body, 51, 360) },
            "ELLIPSE" => new DxfEllipse
            {
                Center = ReadPoint(body, 10),
                MajorAxis = ReadVector(body, 11),
                MinorAxisRatio = Double(body, 40, 1),
                StartParameter = Double(body, 41),
                EndParameter = Double(body, 42, 2 * Math.PI)
            },
            "SPLINE" => new DxfSpline(),
            "TEXT" => new DxfText { Location = ReadPoint(body, 10), Value = String(body, 1), TextHeight = Double(body, 40, 1), Rotation = Double(body, 50) },
            "MTEXT" => new DxfMText
            {
                InsertionPoint = ReadPoint(body, 10),
                // Long MTEXT is split into 250-character chunks (group 3) ahead of the last part (group 1).
                Text = string.Concat(body.Where(p => p.Code == 3).Select(p => p.Value)) + String(body, 1),
                InitialTextHeight = Double(body, 40, 1)
            },
            "INSERT" => new DxfInsert
            {
                Name = String(body, 2),
                Location = ReadPoint(body, 10),
                XScaleFactor = Double(body, 41, 1),
                YScaleFactor = Double(body, 42, 1),
                ZScaleFactor = Double(body, 43, 1),
                Rotation = Double(body, 50)
            },
            "ATTDEF" => new DxfAttributeDefinition { Location = ReadPoint(body, 10), Value = String(body, 1), TextTag = String(body, 2), Prompt = String(body, 3) },
            "HATCH" => ReadHatch(body),
            "MPOLYGON" => ReadMPolygon(body),
            _ => null
        };

        if (entity == null)
            return null;

        // Only layer, colour and 24-bit colour are copied onto each entity. Line type, thickness
        // and handle are left at their defaults, unlike in IxMilia.Dxf.
        foreach (var pair in body)
        {
            switch (pair.Code)
            {
                case 8:
                    entity.Layer = pair.Value;
                    break;
                case 62:
                    entity.Color = DxfColor.FromRawValue(pair.Short);
                    break;
                case 420:
                    entity.Color24Bit = pair.Int;
                    break;
            }
        }

        return entity;
    }

    private static DxfVertex ReadVertex(List<DxfCodePair> body)
    {
        return new DxfVertex { Location = ReadPoint(body, 10), Bulge = Double(body, 42), Layer = String(body, 8, "0") };
    }

    private static DxfAttribute ReadAttribute(List<DxfCodePair> body)
    {
        return new DxfAttribute { Location = ReadPoint(body, 10), Value = String(body, 1), AttributeTag = String(body, 2), Layer = String(body, 8, "0") };
    }

    private static DxfLwPolyline ReadLwPolyline(List<DxfCodePair> body)
    {
        var polyline = new DxfLwPolyline { IsClosed = (Int(body, 70) & 1) != 0, Elevation = Double(body, 38) };
        DxfLwPolylineVertex? current = null;
        // Vertex widths are not read, so every vertex keeps the default width that IxMilia.Dxf
        // would otherwise fill in from the file.
        foreach (var pair in body)
        {
            switch (pair.Code)
            {
                case 10:
                    current = new DxfLwPolylineVertex { X = pair.Double };
                    polyline.Vertices.Add(current);
                    break;
                case 20 when current != null:
                    current.Y = pair.Double;
                    break;
                case 42 when current != null:
                    current.Bulge = pair.Double;
                    break;
            }
        }

        return polyline;
    }

    private static DxfHatch ReadHatch(List<DxfCodePair> body)
    {
        var hatch = new DxfHatch { PatternName = String(body, 2), IsSolid = Int(body, 70) == 1 };
        ReadBoundaryPaths(body, hatch.BoundaryPaths);
        return hatch;
    }

    private static DxfMPolygon ReadMPolygon(List<DxfCodePair> body)
    {
        var polygon = new DxfMPolygon { PatternName = String(body, 2) };
        ReadBoundaryPaths(body, polygon.BoundaryPaths);
        return polygon;
    }

    /// <summary>
    /// Boundary path data follows the path count (group 91) in a fixed order; see the DXF reference for HATCH.
    /// </summary>
    private static void ReadBoundaryPaths(List<DxfCodePair> body, IList<DxfHatch.BoundaryPathBase> paths)
    {
        var cursor = new Cursor(body);
        if (!cursor.SkipTo(91))
            return;

        var pathCount = cursor.Next().Int;
        for (var p = 0; p < pathCount && cursor.Is(92); p++)
        {
            var pathType = (DxfHatch.BoundaryPathType)cursor.Next().Int;
            DxfHatch.BoundaryPathBase path;
            if (pathType.HasFlag(DxfHatch.BoundaryPathType.Polyline))
            {
                var polylinePath = new DxfHatch.PolylineBoundaryPath();
                var hasBulge = cursor.Is(72) && cursor.Next().Int != 0;
                if (cursor.Is(73))
                    polylinePath.IsClosed = cursor.Next().Int != 0;
                var vertexCount = cursor.Is(93) ? cursor.Next().Int : 0;
                for (var v = 0; v < vertexCount && cursor.Is(10); v++)
                {
                    var x = cursor.Next().Double;
                    var y = cursor.Is(20) ? cursor.Next().Double : 0;
                    var bulge = hasBulge && cursor.Is(42) ? cursor.Next().Double : 0;
                    polylinePath.Vertices.Add(new DxfVertex { Location = new DxfPoint(x, y, 0), Bulge = bulge });
                }

                path = polylinePath;
            }
            else
            {
                var edgePath = new DxfHatch.NonPolylineBoundaryPath(pathType);
                var edgeCount = cursor.Is(93) ? cursor.Next().Int : 0;
                for (var e = 0; e < edgeCount && cursor.Is(72); e++)
                {
                    var edge = ReadEdge(cursor.Next().Int, cursor);
                    if (edge != null)
                        edgePath.Edges.Add(edge);
                }

                path = edgePath;
            }

            if (cursor.Is(97))
            {
                var handleCount = cursor.Next().Int;
                for (var h = 0; h < handleCount && cursor.Is(330); h++)
                    path.BoundaryHandles.Add(cursor.Next().Value.Trim());
            }

            paths.Add(path);
        }
    }

    private static DxfHatch.BoundaryPathEdgeBase? ReadEdge(int edgeType, Cursor cursor)
    {
        switch (edgeType)
        {
            case 1:
                return new DxfHatch.LineBoundaryPathEdge
                {
                    StartPoint = new DxfPoint(cursor.Take(10), cursor.Take(20), 0),
                    EndPoint = new DxfPoint(cursor.Take(11), cursor.Take(21), 0)
                };
            case 2:
                return new DxfHatch.CircularArcBoundaryPathEdge
                {
                    Center = new DxfPoint(cursor.Take(10), cursor.Take(20), 0),
                    Radius = cursor.Take(40),
                    StartAngle = cursor.Take(50),
                    EndAngle = cursor.Take(51),
                    IsCounterClockwise = cursor.Take(73) != 0
                };
            case 3:
                return new DxfHatch.EllipticArcBoundaryPathEdge
                {
                    Center = new DxfPoint(cursor.Take(10), cursor.Take(20), 0),
                    MajorAxis = new DxfVector(cursor.Take(11), cursor.Take(21), 0),
                    MinorAxisRatio = cursor.Take(40),
                    StartAngle = cursor.Take(50),
                    EndAngle = cursor.Take(51),
                    IsCounterClockwise = cursor.Take(73) != 0
                };
            case 4:
                // Spline edges are read past and returned empty. IxMilia.Dxf keeps their degree,
                // knots and control points.
                SkipSplineEdge(cursor);
                return new DxfHatch.SplineBoundaryPathEdge();
            default:
                return null;
        }
    }

    private static void SkipSplineEdge(Cursor cursor)
    {
        cursor.Take(94);
        var rational = cursor.Take(73) != 0;
        cursor.Take(74);
        var knotCount = (int)cursor.Take(95);
        var controlCount = (int)cursor.Take(96);
        for (var k = 0; k < knotCount && cursor.Is(40); k++)
            cursor.Next();
        for (var c = 0; c < controlCount && cursor.Is(10); c++)
        {
            cursor.Next();
            cursor.Take(20);
            if (rational)
                cursor.Take(42);
        }

        // Later versions add fit data (97 count, then 11/21 points and 12/22, 13/23 tangents).
        if (cursor.Is(97) && (cursor.PeekCode(1) is 11 or 12))
        {
            var fitCount = cursor.Next().Int;
            for (var f = 0; f < fitCount && cursor.Is(11); f++)
            {
                cursor.Next();
                cursor.Take(21);
            }

            foreach (var code in new[] { 12, 22, 13, 23 })
                cursor.Take(code);
        }
    }

    private static DxfPoint ReadPoint(List<DxfCodePair> body, int xCode)
    {
        return new DxfPoint(Double(body, xCode), Double(body, xCode + 10), Double(body, xCode + 20));
    }

    private static DxfVector ReadVector(List<DxfCodePair> body, int xCode)
    {
        return new DxfVector(Double(body, xCode), Double(body, xCode + 10), Double(body, xCode + 20));
    }

    private static double Double(List<DxfCodePair> body, int code, double defaultValue = 0)
    {
        foreach (var pair in body)
        {
            if (pair.Code == code)
                return pair.Double;
        }

        return defaultValue;
    }

    private static int Int(List<DxfCodePair> body, int code)
    {
        foreach (var pair in body)
        {
            if (pair.Code == code)
                return pair.Int;
        }

        return 0;
    }

    private static string String(List<DxfCodePair> body, int code, string defaultValue = "")
    {
        foreach (var pair in body)
        {
            if (pair.Code == code)
                return pair.Value;
        }

        return defaultValue;
    }

    private sealed class Cursor(List<DxfCodePair> pairs)
    {
        private int _position;

        public bool Is(int code) => _position < pairs.Count && pairs[_position].Code == code;

        public int? PeekCode(int offset) => _position + offset < pairs.Count ? pairs[_position + offset].Code : null;

        public DxfCodePair Next() => pairs[_position++];

        /// <summary>
        /// Takes the value of the given code when it is next; otherwise leaves the cursor and gives 0.
        /// </summary>
        public double Take(int code) => Is(code) ? Next().Double : 0;

        public bool SkipTo(int code)
        {
            while (_position < pairs.Count && pairs[_position].Code != code)
                _position++;
            return _position < pairs.Count;
        }
    }
}

internal readonly record struct DxfCodePair(int Code, string Value)
{
    public string Text => Value.Trim();

    public double Double => double.Parse(Value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);

    public int Int => (int)long.Parse(Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);

    public short Short => (short)Int;
}
