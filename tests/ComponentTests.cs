/*
 * Runs each OGR component through ComponentRunner on hand-made WKB geometries and checks which
 * output each row leaves by and what it carries. Run and RunOne hex-decode the inputs and collect
 * the directed rows in order. Wkt turns a resulting WKB back into text through GDAL, so geometries
 * can be compared as strings. Further tests drive the example program through its console, and
 * check validation and the three error dispositions using a value that is not WKB.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;
using OSGeo.OGR;
using Xunit;

namespace GDALSSIS.Tests
{
    public class ComponentTests
    {
        // POLYGON ((0 0,0 2,2 2,2 0,0 0))
        private const string Square = "010300000001000000050000000000000000000000000000000000000000000000000000000000000000000040000000000000004000000000000000400000000000000040000000000000000000000000000000000000000000000000";
        // POINT (1 2)
        private const string Point = "0101000000000000000000F03F0000000000000040";
        // MULTIPOINT (1 2,3 4)
        private const string MultiPoint = "0104000000020000000101000000000000000000F03F0000000000000040010100000000000000000008400000000000001040";
        // LINESTRING (0 0,2 2,2 0,0 2), which crosses itself
        private const string CrossingLine = "01020000000400000000000000000000000000000000000000000000000000004000000000000000400000000000000040000000000000000000000000000000000000000000000040";
        // LINESTRING (0 0,1 0.1,2 0)
        private const string BentLine = "01020000000300000000000000000000000000000000000000000000000000F03F9A9999999999B93F00000000000000400000000000000000";
        // GEOMETRYCOLLECTION EMPTY
        private const string EmptyCollection = "010700000000000000";
        /// <summary>
        /// Two bytes, too short to hold any WKB geometry, so parsing it fails.
        /// </summary>
        private const string NotWkb = "00FF";

        /// <summary>
        /// The geometry column is always declared as an image; the disposition decides what a
        /// failing row does.
        /// </summary>
        private static List<(string Output, object[] Row)> Run(PipelineComponent component, DTSRowDisposition disposition, params string[] geometries)
        {
            return new ComponentRunner(component, DataType.DT_IMAGE, disposition).Run(geometries.Select(Convert.FromHexString));
        }

        /// <summary>
        /// Fail-component makes any failure throw, so reaching the asserts means the one geometry
        /// produced exactly one row on the default output.
        /// </summary>
        private static object[] RunOne(PipelineComponent component, string geometry)
        {
            (string output, object[] row) = Assert.Single(Run(component, DTSRowDisposition.RD_FailComponent, geometry));
            Assert.Equal("Output", output);
            return row;
        }

        /// <summary>
        /// Comparing GDAL's WKT avoids depending on the exact bytes the component wrote.
        /// </summary>
        private static string Wkt(object wkb)
        {
            Geometry.CreateFromWkb((byte[])wkb).ExportToWkt(out string wkt);
            return wkt;
        }

        [Fact]
        public void BoundaryReplacesTheGeometryWithItsBoundary()
        {
            // Column 0 is the geometry, which the runner always puts first, and any columns the
            // outputs add follow from column 1. Components that replace the geometry are therefore
            // checked at [0], and those that add a value at [1].
            Assert.Equal("LINESTRING (0 0,0 2,2 2,2 0,0 0)", Wkt(RunOne(new OGR.Boundary.Boundary(), Square)[0]));
        }

        [Fact]
        public void ExportToWKTAddsTheWkt()
        {
            Assert.Equal("POLYGON ((0 0,0 2,2 2,2 0,0 0))", RunOne(new OGR.ExportToWKT.ExportToWKT(), Square)[1]);
        }

        [Fact]
        public void AreaAddsTheArea()
        {
            // The square spans 0 to 2 on both axes, so its area is 2 × 2 = 4.0.
            Assert.Equal(4.0, RunOne(new OGR.Area.Area(), Square)[1]);
        }

        [Fact]
        public void ExportToJSONAddsGeoJson()
        {
            Assert.Equal("{ \"type\": \"Point\", \"coordinates\": [ 1.0, 2.0 ] }", RunOne(new OGR.ExportToJSON.ExportToJSON(), Point)[1]);
        }

        [Fact]
        public void ConvexHullReplacesTheGeometryWithItsHull()
        {
            // The line's four points are the corners of the square, so their hull is that square.
            Assert.Equal("POLYGON ((0 0,0 2,2 2,2 0,0 0))", Wkt(RunOne(new OGR.ConvexHull.ConvexHull(), CrossingLine)[0]));
        }

        [Fact]
        public void ExportToKMLAddsKml()
        {
            Assert.Equal("<Point><coordinates>1,2</coordinates></Point>", RunOne(new OGR.ExportToKML.ExportToKML(), Point)[1]);
        }

        [Fact]
        public void CentroidReplacesTheGeometryWithItsCentroid()
        {
            // A square spanning 0 to 2 on both axes has its centroid at its middle, (1, 1).
            Assert.Equal("POINT (1 1)", Wkt(RunOne(new OGR.Centroid.Centroid(), Square)[0]));
        }

        [Fact]
        public void ExplodeSendsARowPerPartAndASinglePartAsItIs()
        {
            // The multipoint gives one row per point, and the point passes through unchanged.
            // Because three rows arrive in all, the empty collection gives none.
            var rows = Run(new OGR.Explode.Explode(), DTSRowDisposition.RD_FailComponent, MultiPoint, Point, EmptyCollection);

            Assert.All(rows, row => Assert.Equal("Output", row.Output));
            Assert.Equal(new[] { "POINT (1 2)", "POINT (3 4)" }, rows.Take(2).Select(row => Wkt(row.Row[0])));
            // Compared as hex, so the point's bytes must come out exactly as they went in.
            Assert.Equal(Point, Convert.ToHexString((byte[])rows[2].Row[0]));
            Assert.Equal(3, rows.Count);
        }

        [Fact]
        public void IsSimpleAddsWhetherTheGeometryIsSimple()
        {
            var rows = Run(new OGR.IsSimple.IsSimple(), DTSRowDisposition.RD_FailComponent, Square, CrossingLine);

            // The square's outline never meets itself, while the line crosses itself.
            Assert.Equal(new object[] { true, false }, rows.Select(row => row.Row[1]));
        }

        [Fact]
        public void SimplifyUsesItsTolerance()
        {
            var component = new OGR.Simplify.Simplify();
            var runner = new ComponentRunner(component, DataType.DT_IMAGE, DTSRowDisposition.RD_FailComponent);
            // The constructor already ran ProvideComponentProperties, which creates the property,
            // so it can be set here before Run.
            component.ComponentMetaData.CustomPropertyCollection["Tolerance"].Value = 0.5;

            var row = Assert.Single(runner.Run(new[] { Convert.FromHexString(BentLine) })).Row;

            // The middle vertex lies 0.1 off the straight line between the ends, within the 0.5
            // tolerance, so it is dropped.
            Assert.Equal("LINESTRING (0 0,2 0)", Wkt(row[0]));
        }

        [Fact]
        public void ExampleRunsTheComponentThatItNamesOnEachLine()
        {
            var output = new StringWriter();
            // The example reads its geometries from standard input and writes its rows to standard
            // output.
            Console.SetIn(new StringReader(NotWkb + "\n" + Square + "\n"));
            Console.SetOut(output);

            // Invokes the example's entry point with the component name Area. The bad line does
            // not fail the run because the example redirects error rows.
            object exitCode = AppDomain.CurrentDomain.Load("example").EntryPoint.Invoke(null, new object[] { new[] { "Area" } });

            Assert.Equal(0, exitCode);
            // Each line holds the output name, the hex geometry and the area. The error row's area
            // is null, which prints as an empty string and leaves a tab before the newline.
            Assert.Equal("Error Output\t" + NotWkb + "\t\nOutput\t" + Square + "\t4\n", output.ToString());
        }

        [Theory]
        [InlineData(typeof(OGR.Boundary.Boundary))]
        [InlineData(typeof(OGR.ExportToWKT.ExportToWKT))]
        [InlineData(typeof(OGR.Area.Area))]
        [InlineData(typeof(OGR.ExportToJSON.ExportToJSON))]
        [InlineData(typeof(OGR.ConvexHull.ConvexHull))]
        [InlineData(typeof(OGR.ExportToKML.ExportToKML))]
        [InlineData(typeof(OGR.Centroid.Centroid))]
        [InlineData(typeof(OGR.Explode.Explode))]
        [InlineData(typeof(OGR.IsSimple.IsSimple))]
        [InlineData(typeof(OGR.Simplify.Simplify))]
        public void ValidateRefusesAGeometryColumnThatIsNotAnImage(Type type)
        {
            // A text column is refused by each component's Validate. Run then throws with the
            // status and the errors fired, and the message shows that exactly one error was fired.
            var runner = new ComponentRunner((PipelineComponent)Activator.CreateInstance(type), DataType.DT_NTEXT, DTSRowDisposition.RD_FailComponent);

            var error = Assert.Throws<InvalidOperationException>(() => runner.Run(new[] { Convert.FromHexString(Point) }));

            Assert.Equal("VS_ISBROKEN: Invalid input column data type", error.Message);
        }

        [Fact]
        public void ValidateRefusesAnInputWithNoColumn()
        {
            // The runner would add the geometry column, so the metadata is set up by hand and the
            // input keeps no column.
            var component = new OGR.Area.Area { ComponentMetaData = new IDTSComponentMetaData100() };
            component.ProvideComponentProperties();

            Assert.Equal(DTSValidationStatus.VS_ISBROKEN, component.Validate());
        }

        [Fact]
        public void ARowThatIsNotWkbFollowsTheErrorDisposition()
        {
            // The bad row goes to the error output, and the next row is still processed, in order.
            var redirected = Run(new OGR.Area.Area(), DTSRowDisposition.RD_RedirectRow, NotWkb, Square);
            Assert.Equal(new[] { ("Error Output", NotWkb), ("Output", Square) }, redirected.Select(row => (row.Output, Convert.ToHexString((byte[])row.Row[0]))));
            Assert.Equal(4.0, redirected[1].Row[1]);

            var ignored = Assert.Single(Run(new OGR.Area.Area(), DTSRowDisposition.RD_IgnoreFailure, NotWkb));
            Assert.Equal("Output", ignored.Output);
            // Under ignore, the area column is never set, so it stays null.
            Assert.Null(ignored.Row[1]);

            // Under fail-component, GDAL's parse error reaches the caller as the exception that
            // ProcessInput rethrows.
            Assert.Throws<ApplicationException>(() => Run(new OGR.Area.Area(), DTSRowDisposition.RD_FailComponent, NotWkb));
        }
    }
}
