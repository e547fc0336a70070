// Stands in for SSIS (Microsoft.SqlServer.Dts.Pipeline.Wrapper): the component metadata as plain classes,
// with only the members that the components, their base class and the stand-in's engine use.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.SqlServer.Dts.Runtime.Wrapper;

namespace Microsoft.SqlServer.Dts.Pipeline.Wrapper
{
    public enum DTSValidationStatus
    {
        VS_ISVALID,
        VS_ISBROKEN
    }

    public enum DTSRowDisposition
    {
        RD_NotUsed,
        RD_IgnoreFailure,
        RD_RedirectRow,
        RD_FailComponent
    }

    public class IDTSObject100
    {
        private static int lastId;

        public int ID { get; } = NextId();
        public string Name { get; set; }
        public string Description { get; set; }

        protected static int NextId()
        {
            return Interlocked.Increment(ref lastId);
        }
    }

    public class DtsCollection<T> : IEnumerable<T> where T : IDTSObject100, new()
    {
        private readonly List<T> items = new List<T>();

        public T this[int index] => items[index];
        public int Count => items.Count;

        public T New()
        {
            T item = new T();
            items.Add(item);
            return item;
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class IDTSCustomPropertyCollection100 : DtsCollection<IDTSCustomProperty100>
    {
        public IDTSCustomProperty100 this[string name] => this.Single(property => property.Name == name);
    }

    public class IDTSComponentMetaData100 : IDTSObject100
    {
        internal readonly List<string> FiredErrors = new List<string>();

        public DtsCollection<IDTSInput100> InputCollection { get; } = new DtsCollection<IDTSInput100>();
        public DtsCollection<IDTSOutput100> OutputCollection { get; } = new DtsCollection<IDTSOutput100>();
        public IDTSCustomPropertyCollection100 CustomPropertyCollection { get; } = new IDTSCustomPropertyCollection100();
        public bool UsesDispositions { get; set; }

        public void FireError(int errorCode, string subComponent, string description, string helpFile, int helpContext, out bool cancel)
        {
            // This stub only prints and records the message, with cancel always false; SSIS raises
            // it as an error event to the host.
            Console.Error.WriteLine(subComponent + ": " + description);
            FiredErrors.Add(description);
            cancel = false;
        }
    }

    public class IDTSInput100 : IDTSObject100
    {
        public DtsCollection<IDTSInputColumn100> InputColumnCollection { get; } = new DtsCollection<IDTSInputColumn100>();
        public int Buffer { get; set; }
    }

    public class IDTSInputColumn100 : IDTSObject100
    {
        public int LineageID { get; } = NextId();
        public DataType DataType { get; set; }
        public DTSRowDisposition ErrorRowDisposition { get; set; }
    }

    public class IDTSOutput100 : IDTSObject100
    {
        public DtsCollection<IDTSOutputColumn100> OutputColumnCollection { get; } = new DtsCollection<IDTSOutputColumn100>();
        public bool IsErrorOut { get; set; }
        public int SynchronousInputID { get; set; }
        public int ExclusionGroup { get; set; }
    }

    public class IDTSOutputColumn100 : IDTSObject100
    {
        public int LineageID { get; } = NextId();
        public DataType DataType { get; private set; }

        public void SetDataTypeProperties(DataType eDataType, int length, int precision, int scale, int codePage)
        {
            // This stub keeps only the data type and ignores length, precision, scale and code
            // page, which SSIS sets on the column.
            DataType = eDataType;
        }
    }

    public class IDTSCustomProperty100 : IDTSObject100
    {
        public object Value { get; set; }
    }

    public class IDTSBufferManager100
    {
        private readonly List<int> lineageIds;

        internal IDTSBufferManager100(List<int> lineageIds)
        {
            this.lineageIds = lineageIds;
        }

        public int FindColumnByLineageID(int hBufferType, int lineageID)
        {
            // The buffer type is ignored; every column is found by its position in the single list
            // the runner built.
            return lineageIds.IndexOf(lineageID);
        }
    }
}
