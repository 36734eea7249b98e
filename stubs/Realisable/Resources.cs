/*
 * Stand-in for the integration platform's Realisable.Resources and Realisable.JobDefinition: the
 * job settings a push run is started with.
 */
using System;
using System.Collections.Generic;

namespace Realisable.Resources
{
    /// <summary>
    /// Handed on to the import objects, which read no value of it.
    /// </summary>
    public enum eERPUpdateOperation
    {
    }

    public enum eTransformErrorAction
    {
        Abort,
        Resave,
        Continue,
        Skip,
        UseDefault
    }

    public static class GlobalResources
    {
        /// <summary>
        /// The transform option that holds the import type.
        /// </summary>
        public const string SYS_CONNECT_TRAN_TYPE_OPT = "SYS_CONNECT_TRAN_TYPE";
    }
}

namespace Realisable.JobDefinition
{
    public class TransformDefinition
    {
        public TransformDefinition()
        {
            Options = new TransformOptions();
        }

        public string TransformId { get; set; }

        public TransformOptions Options { get; private set; }
    }

    public class TransformOptions : Dictionary<string, object>
    {
        public T GetProperty<T>(string name)
        {
            return (T)Convert.ChangeType(this[name], typeof(T));
        }
    }
}
