// Stands in for SSIS (Microsoft.SqlServer.Dts.Pipeline): the component base class, its attribute and the row buffer,
// with only the members that the components, their base class and the stand-in's engine use.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SqlServer.Dts.Pipeline.Wrapper;

namespace Microsoft.SqlServer.Dts.Pipeline
{
    public enum ComponentType
    {
        Transform
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DtsPipelineComponentAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public ComponentType ComponentType { get; set; }
    }

    public class PipelineComponent
    {
        public IDTSComponentMetaData100 ComponentMetaData { get; set; }
        public IDTSBufferManager100 BufferManager { get; set; }

        public virtual void ProvideComponentProperties()
        {
        }

        public virtual DTSValidationStatus Validate()
        {
            return DTSValidationStatus.VS_ISVALID;
        }

        public virtual void PreExecute()
        {
        }

        public virtual void ProcessInput(int inputID, PipelineBuffer buffer)
        {
        }
    }

    public class PipelineBuffer
    {
        private readonly List<object[]> rows;
        private int current = -1;

        internal PipelineBuffer(List<object[]> rows)
        {
            this.rows = rows;
        }

        // Each row that a DirectRow or DirectErrorRow call sent, with the output's ID, in the order sent.
        internal List<(int OutputID, object[] Row)> Directed { get; } = new List<(int OutputID, object[] Row)>();

        public bool NextRow()
        {
            return ++current < rows.Count;
        }

        public uint GetBlobLength(int columnIndex)
        {
            return (uint)Blob(columnIndex).Length;
        }

        public byte[] GetBlobData(int columnIndex, int offset, int count)
        {
            return Blob(columnIndex).Skip(offset).Take(count).ToArray();
        }

        public void ResetBlobData(int columnIndex)
        {
            rows[current][columnIndex] = Array.Empty<byte>();
        }

        public void AddBlobData(int columnIndex, byte[] data)
        {
            rows[current][columnIndex] = Blob(columnIndex).Concat(data).ToArray();
        }

        public void SetString(int columnIndex, string value)
        {
            rows[current][columnIndex] = value;
        }

        public void SetDouble(int columnIndex, double value)
        {
            rows[current][columnIndex] = value;
        }

        public void SetBoolean(int columnIndex, bool value)
        {
            rows[current][columnIndex] = value;
        }

        public void DirectRow(int outputID)
        {
            Directed.Add((outputID, (object[])rows[current].Clone()));
        }

        public void DirectErrorRow(int outputID, int errorCode, int errorColumn)
        {
            // This stub ignores the error code and column; SSIS writes them into the ErrorCode and
            // ErrorColumn columns of the error output row.
            DirectRow(outputID);
        }

        private byte[] Blob(int columnIndex)
        {
            return (byte[])rows[current][columnIndex];
        }
    }
}
