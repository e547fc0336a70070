// Stands in for SSIS: the small part of its data-flow engine that sets up and runs one component,
// shared by the example and the tests.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace Microsoft.SqlServer.Dts.Pipeline
{
    public class ComponentRunner
    {
        private readonly PipelineComponent component;

        // Sets the component up as the designer does: its own properties, then the geometry as its one input column.
        public ComponentRunner(PipelineComponent component, DataType geometryType, DTSRowDisposition errorRowDisposition)
        {
            this.component = component;
            component.ComponentMetaData = new IDTSComponentMetaData100 { Name = component.GetType().Name };
            component.ProvideComponentProperties();
            IDTSInputColumn100 geometry = component.ComponentMetaData.InputCollection[0].InputColumnCollection.New();
            geometry.Name = "Geometry";
            geometry.DataType = geometryType;
            geometry.ErrorRowDisposition = errorRowDisposition;
        }

        // Validates, runs the rows through the component, and hands back each row that left it with its output's name.
        public List<(string Output, object[] Row)> Run(IEnumerable<byte[]> geometries)
        {
            IDTSComponentMetaData100 metaData = component.ComponentMetaData;
            DTSValidationStatus status = component.Validate();
            if (status != DTSValidationStatus.VS_ISVALID)
            {
                throw new InvalidOperationException(status + ": " + string.Join("; ", metaData.FiredErrors));
            }

            IDTSInput100 input = metaData.InputCollection[0];
            var lineageIds = new List<int> { input.InputColumnCollection[0].LineageID };
            lineageIds.AddRange(metaData.OutputCollection.SelectMany(output => output.OutputColumnCollection).Select(column => column.LineageID));

            component.BufferManager = new IDTSBufferManager100(lineageIds);
            component.PreExecute();
            var buffer = new PipelineBuffer(geometries.Select(geometry =>
            {
                var row = new object[lineageIds.Count];
                row[0] = geometry;
                return row;
            }).ToList());
            component.ProcessInput(input.ID, buffer);
            return buffer.Directed.Select(sent => (metaData.OutputCollection.Single(output => output.ID == sent.OutputID).Name, sent.Row)).ToList();
        }
    }
}
