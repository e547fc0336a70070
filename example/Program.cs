using System;
using System.Globalization;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

// Does the host's part: makes the component from its type name, as SSIS does, and runs hex WKB lines through it.
string name = args[0];
var component = (PipelineComponent)Activator.CreateInstance(Type.GetType($"GDALSSIS.OGR.{name}.{name}, GDALSSISOGR{name}", true));
var runner = new ComponentRunner(component, DataType.DT_IMAGE, DTSRowDisposition.RD_RedirectRow);
foreach (string[] setting in args.Skip(1).Select(arg => arg.Split('=', 2)))
{
    component.ComponentMetaData.CustomPropertyCollection[setting[0]].Value = double.Parse(setting[1], CultureInfo.InvariantCulture);
}

var geometries = Console.In.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Convert.FromHexString);
try
{
    foreach ((string output, object[] row) in runner.Run(geometries))
    {
        var columns = row.Select(value => value is byte[] blob ? Convert.ToHexString(blob) : Convert.ToString(value, CultureInfo.InvariantCulture));
        Console.WriteLine(output + "\t" + string.Join("\t", columns));
    }
}
catch (InvalidOperationException)
{
    // Validate's errors are already on standard error.
    return 1;
}
return 0;
