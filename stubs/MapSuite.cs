// Stand-in for the GIS library (namespace ThinkGeo.MapSuite.Core) that the engine calls and no
// registry serves. The geometry is handed to NetTopologySuite, the shapefiles are read and written
// with NetTopologySuite.IO.Esri.Shapefile. Map units are metres: distances come back in metres,
// areas in km².
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO.Esri;
using NetTopologySuite.IO.Esri.Dbf.Fields;
using NetTopologySuite.IO.Esri.Shapefiles.Writers;

namespace ThinkGeo.MapSuite.Core
{
    public enum GeographyUnit { Meter }

    public enum DistanceUnit { Meter }

    public enum AreaUnit { SquareKilometers }

    public enum ReturningColumnsType { NoColumns, AllColumns }

    public enum OverwriteMode { Overwrite }

    public enum ShapeFileReadWriteMode { ReadWrite }

    public enum ShapeFileType { Point, Polyline, Polygon, PolylineZ, PolylineM }

    public enum DbfColumnType { Character, Numeric }

    public abstract class BaseShape
    {
        internal static readonly GeometryFactory Factory = new GeometryFactory();
        private readonly Geometry _geometry;

        protected BaseShape(Geometry geometry)
        {
            _geometry = geometry;
        }

        internal virtual Geometry Geometry
        {
            get { return _geometry; }
        }

        public Feature GetFeature()
        {
            return new Feature(this);
        }

        public PointShape GetCenterPoint()
        {
            var centroid = Geometry.Centroid;
            return new PointShape(centroid.X, centroid.Y);
        }

        public RectangleShape GetBoundingBox()
        {
            var envelope = Geometry.EnvelopeInternal;
            return new RectangleShape(new PointShape(envelope.MinX, envelope.MaxY), new PointShape(envelope.MaxX, envelope.MinY));
        }

        /// <summary>
        /// The units are not read, and the distance comes back in map units. MapSuite converts from
        /// shapeUnit to distanceUnit, which gives the same number while both are metres, the only
        /// values here.
        /// </summary>
        public double GetDistanceTo(BaseShape targetShape, GeographyUnit shapeUnit, DistanceUnit distanceUnit)
        {
            return Geometry.Distance(targetShape.Geometry);
        }

        public double GetDistanceTo(Feature targetFeature, GeographyUnit shapeUnit, DistanceUnit distanceUnit)
        {
            return GetDistanceTo(targetFeature.GetShape(), shapeUnit, distanceUnit);
        }

        /// <summary>
        /// As in GetDistanceTo, the units are not read, and the distance is taken in map units.
        /// </summary>
        public MultipolygonShape Buffer(double distance, GeographyUnit shapeUnit, DistanceUnit distanceUnit)
        {
            return new MultipolygonShape(Geometry.Buffer(distance));
        }

        /// <summary>
        /// Wraps a geometry in the shape of its kind: a polyline of one part is a LineShape, any
        /// other areal or mixed geometry a MultipolygonShape.
        /// </summary>
        internal static BaseShape Create(Geometry geometry)
        {
            if (geometry is Point)
                return new PointShape(((Point)geometry).X, ((Point)geometry).Y);
            if (geometry is LineString)
                return new LineShape((LineString)geometry);
            if (geometry is MultiLineString && geometry.NumGeometries == 1)
                return new LineShape((LineString)geometry.GetGeometryN(0));
            if (geometry is MultiLineString)
            {
                var multilineShape = new MultilineShape();
                for (var i = 0; i < geometry.NumGeometries; i++)
                    multilineShape.Lines.Add(new LineShape((LineString)geometry.GetGeometryN(i)));
                return multilineShape;
            }
            if (geometry is Polygon)
                return new PolygonShape((Polygon)geometry);
            return new MultipolygonShape(geometry);
        }
    }

    public abstract class AreaBaseShape : BaseShape
    {
        protected AreaBaseShape(Geometry geometry)
            : base(geometry)
        {
        }

        public double GetArea(GeographyUnit shapeUnit, AreaUnit returningUnit)
        {
            return Geometry.Area / 1.0e6;
        }

        public MultipolygonShape GetIntersection(Feature targetFeature)
        {
            return new MultipolygonShape(Geometry.Intersection(targetFeature.GetShape().Geometry));
        }
    }

    public class PointShape : BaseShape
    {
        public PointShape(double x, double y)
            : base(Factory.CreatePoint(new Coordinate(x, y)))
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }

        public double Y { get; private set; }

        /// <summary>
        /// Points are equal by their coordinates, so a point keys a dictionary by its place.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as PointShape;
            return other != null && other.X == X && other.Y == Y;
        }

        public override int GetHashCode()
        {
            return X.GetHashCode() ^ Y.GetHashCode();
        }
    }

    public class LineShape : BaseShape
    {
        internal LineShape(LineString lineString)
            : base(lineString)
        {
        }
    }

    public class MultilineShape : BaseShape
    {
        public MultilineShape()
            : base(null)
        {
            Lines = new Collection<LineShape>();
        }

        public Collection<LineShape> Lines { get; private set; }

        internal override Geometry Geometry
        {
            get { return Factory.CreateMultiLineString(Lines.Select(line => (LineString)line.Geometry).ToArray()); }
        }
    }

    public class PolygonShape : AreaBaseShape
    {
        internal PolygonShape(Polygon polygon)
            : base(polygon)
        {
        }
    }

    public class MultipolygonShape : AreaBaseShape
    {
        internal MultipolygonShape(Geometry geometry)
            : base(geometry)
        {
        }
    }

    public class RectangleShape : AreaBaseShape
    {
        public RectangleShape(PointShape upperLeftPoint, PointShape lowerRightPoint)
            : base(Factory.ToGeometry(new Envelope(upperLeftPoint.X, lowerRightPoint.X, lowerRightPoint.Y, upperLeftPoint.Y)))
        {
            UpperLeftPoint = upperLeftPoint;
            Width = lowerRightPoint.X - upperLeftPoint.X;
            Height = upperLeftPoint.Y - lowerRightPoint.Y;
        }

        public PointShape UpperLeftPoint { get; private set; }

        public double Width { get; private set; }

        public double Height { get; private set; }
    }

    public class Feature
    {
        private readonly BaseShape _shape;

        public Feature(BaseShape baseShape)
        {
            _shape = baseShape;
            ColumnValues = new Dictionary<string, string>();
        }

        /// <summary>
        /// A feature read from a shapefile has its record number as Id.
        /// </summary>
        public string Id { get; internal set; }

        public Dictionary<string, string> ColumnValues { get; private set; }

        public BaseShape GetShape()
        {
            return _shape;
        }

        public RectangleShape GetBoundingBox()
        {
            return _shape.GetBoundingBox();
        }

        public bool Intersects(Feature targetFeature)
        {
            return _shape.Geometry.Intersects(targetFeature._shape.Geometry);
        }

        public Feature GetIntersection(Feature targetFeature)
        {
            return new Feature(BaseShape.Create(_shape.Geometry.Intersection(targetFeature._shape.Geometry)));
        }
    }

    public class DbfColumn
    {
        public DbfColumn(string columnName, DbfColumnType columnType, int length, int decimalLength)
        {
            ColumnName = columnName;
            ColumnType = columnType;
            Length = length;
            DecimalLength = decimalLength;
        }

        internal string ColumnName { get; private set; }

        internal DbfColumnType ColumnType { get; private set; }

        internal int Length { get; private set; }

        internal int DecimalLength { get; private set; }
    }

    /// <summary>
    /// The features of a layer, held in memory; all columns are always returned.
    /// </summary>
    public class FeatureSource
    {
        internal FeatureSource(Collection<Feature> features)
        {
            Features = features;
        }

        internal Collection<Feature> Features { get; private set; }

        /// <summary>
        /// The base source has nothing to open, so queries work without calling Open. MapSuite's
        /// sources throw when they are queried before Open.
        /// </summary>
        public virtual void Open()
        {
        }

        public void Close()
        {
        }

        public void BeginTransaction()
        {
        }

        public virtual void CommitTransaction()
        {
        }

        public int GetCount()
        {
            return Features.Count;
        }

        public Collection<Feature> GetAllFeatures(ReturningColumnsType returningColumnsType)
        {
            return new Collection<Feature>(Features.ToList());
        }
    }

    public class QueryTools
    {
        private readonly FeatureSource _featureSource;

        internal QueryTools(FeatureSource featureSource)
        {
            _featureSource = featureSource;
        }

        public Collection<Feature> GetAllFeatures(ReturningColumnsType returningColumnsType)
        {
            return _featureSource.GetAllFeatures(returningColumnsType);
        }

        /// <summary>
        /// returningColumnNames is not read, and every column comes back; MapSuite fills in only
        /// the named columns.
        /// </summary>
        public Collection<Feature> GetFeaturesIntersecting(BaseShape targetShape, IEnumerable<string> returningColumnNames)
        {
            return GetFeaturesIntersecting(targetShape.GetFeature(), ReturningColumnsType.AllColumns);
        }

        public Collection<Feature> GetFeaturesIntersecting(Feature targetFeature, ReturningColumnsType returningColumnsType)
        {
            return new Collection<Feature>(_featureSource.Features.Where(feature => feature.Intersects(targetFeature)).ToList());
        }
    }

    public abstract class FeatureLayer
    {
        public FeatureSource FeatureSource { get; protected set; }

        public QueryTools QueryTools
        {
            get { return new QueryTools(FeatureSource); }
        }

        public void Open()
        {
            FeatureSource.Open();
        }

        public void Close()
        {
            FeatureSource.Close();
        }
    }

    public class InMemoryFeatureLayer : FeatureLayer
    {
        public InMemoryFeatureLayer()
        {
            InternalFeatures = new FeatureCollection();
            FeatureSource = new FeatureSource(InternalFeatures);
        }

        public FeatureCollection InternalFeatures { get; private set; }
    }

    public class FeatureCollection : Collection<Feature>
    {
        /// <summary>
        /// The key is not looked up again, so the feature is added as it is.
        /// </summary>
        public void Add(string key, Feature feature)
        {
            Add(feature);
        }
    }

    public class ShapeFileFeatureLayer : FeatureLayer
    {
        public ShapeFileFeatureLayer(string shapePathFileName)
        {
            FeatureSource = new ShapeFileFeatureSource(shapePathFileName, ShapeFileReadWriteMode.ReadWrite);
        }

        /// <summary>
        /// No spatial index is used, whatever is set.
        /// </summary>
        public bool RequireIndex { get; set; }

        public ShapeFileType GetShapeFileType()
        {
            return ((ShapeFileFeatureSource)FeatureSource).GetShapeFileType();
        }
    }

    /// <summary>
    /// Reads the whole shapefile when opened; features added and dbf values updated are written to
    /// the files when the transaction is committed.
    /// </summary>
    public class ShapeFileFeatureSource : FeatureSource
    {
        private readonly string _shapePathFileName;
        private ShapeType _shapeType;
        private DbfField[] _fields;

        public ShapeFileFeatureSource(string shapePathFileName, ShapeFileReadWriteMode readWriteMode)
            : base(new Collection<Feature>())
        {
            _shapePathFileName = shapePathFileName;
        }

        /// <summary>
        /// The encoding and overwrite mode are not passed on; MapSuite writes the dbf in the given
        /// encoding.
        /// </summary>
        public static void CreateShapeFile(ShapeFileType shapeType, string shapePathFileName, IEnumerable<DbfColumn> databaseColumns, Encoding encoding, OverwriteMode overwriteMode)
        {
            var fields = databaseColumns.Select(column => column.ColumnType == DbfColumnType.Character
                ? (DbfField)new DbfCharacterField(column.ColumnName, column.Length)
                : new DbfNumericDoubleField(column.ColumnName, column.Length, column.DecimalLength));
            var shapefileType = (ShapeType)Enum.Parse(typeof(ShapeType), shapeType.ToString(), true);
            Shapefile.OpenWrite(shapePathFileName, new ShapefileWriterOptions(shapefileType, fields.ToArray())).Dispose();
        }

        public override void Open()
        {
            Features.Clear();
            using (var reader = Shapefile.OpenRead(_shapePathFileName))
            {
                _shapeType = reader.ShapeType;
                _fields = reader.Fields.ToArray();
                while (reader.Read())
                {
                    var feature = new Feature(BaseShape.Create(reader.Geometry));
                    feature.Id = (Features.Count + 1).ToString(CultureInfo.InvariantCulture);
                    foreach (var field in _fields)
                        feature.ColumnValues[field.Name] = Convert.ToString(field.Value);
                    Features.Add(feature);
                }
            }
        }

        public ShapeFileType GetShapeFileType()
        {
            return (ShapeFileType)Enum.Parse(typeof(ShapeFileType), _shapeType.ToString(), true);
        }

        /// <summary>
        /// No open transaction is required here, whereas MapSuite throws when a feature is added
        /// outside BeginTransaction and CommitTransaction.
        /// </summary>
        public void AddFeature(Feature feature)
        {
            Features.Add(feature);
        }

        public void UpdateDbfData(string featureId, string columnName, string value)
        {
            Features.First(feature => feature.Id == featureId).ColumnValues[columnName] = value;
        }

        public Collection<Feature> GetFeaturesByColumnValue(string columnName, string columnValue)
        {
            return new Collection<Feature>(Features.Where(feature => feature.ColumnValues[columnName] == columnValue).ToList());
        }

        /// <summary>
        /// Writes all features anew; numbers are read in the current culture, as the engine
        /// writes them.
        /// </summary>
        public override void CommitTransaction()
        {
            using (var writer = Shapefile.OpenWrite(_shapePathFileName, new ShapefileWriterOptions(_shapeType, _fields)))
            {
                foreach (var feature in Features)
                {
                    writer.Geometry = feature.GetShape().Geometry;
                    foreach (var field in writer.Fields)
                    {
                        string value;
                        feature.ColumnValues.TryGetValue(field.Name, out value);
                        field.Value = field is DbfCharacterField || string.IsNullOrEmpty(value) ? value : (object)double.Parse(value);
                    }
                    writer.Write();
                }
            }
        }
    }
}
