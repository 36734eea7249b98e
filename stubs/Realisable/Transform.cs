/*
 * Stand-in for the integration platform's Realisable.Data.Transform: the transactions a push run
 * hands to the connector and the audit of what the connector did with them. The platform feeds
 * the transactions; here they are read from an XML document such as
 *   <Transactions>
 *     <Transaction id="SalesOrder">
 *       <Field name="custno" value="ACME" />
 *       <Field name="sono" />
 *       <Transaction id="SalesOrderDetail"> ... </Transaction>
 *     </Transaction>
 *   </Transactions>
 * where a Field without a value is present but not set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Realisable.JobDefinition;
using Realisable.Resources;
using Realisable.Utils.DTO;

namespace Realisable.Data.Transform
{
    public class Transaction
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal readonly List<Transaction> Children = new List<Transaction>();

        internal Transaction(XmlElement element)
        {
            TransactionId = element.GetAttribute("id");
            foreach (XmlElement child in element.ChildNodes.OfType<XmlElement>())
            {
                if (child.Name == "Field")
                {
                    _values[child.GetAttribute("name")] = child.HasAttribute("value") ? child.GetAttribute("value") : null;
                }
                else if (child.Name == "Transaction")
                {
                    Children.Add(new Transaction(child));
                }
            }
        }

        public string TransactionId { get; private set; }

        public bool HasField(string name)
        {
            return _values.ContainsKey(name);
        }

        public bool IsFieldSet(string name)
        {
            return HasField(name) && _values[name] != null;
        }

        public object GetValue(string name)
        {
            return _values[name];
        }

        /// <summary>
        /// The last argument is the platform's own flag; the stand-in stores the value either way.
        /// </summary>
        public void SetFieldValue(string name, object value, bool force)
        {
            _values[name] = value;
        }

        public override string ToString()
        {
            return String.Format("{0} ({1})", TransactionId, String.Join(", ", _values.Where(pair => pair.Value != null).Select(pair => pair.Key + "=" + pair.Value)));
        }
    }

    /// <summary>
    /// Reads the transactions of one level in turn; MoveChild steps down into the current
    /// transaction's children of one id and MoveParent back up to that transaction.
    /// </summary>
    public class TransactionIterator
    {
        private List<Transaction> _items;
        private int _position = -1;
        private readonly Stack<KeyValuePair<List<Transaction>, int>> _parents = new Stack<KeyValuePair<List<Transaction>, int>>();

        public TransactionIterator(XmlDocument document)
        {
            _items = new Transaction(document.DocumentElement).Children;
        }

        public bool EOF
        {
            get { return _items.Count == 0 || _position >= _items.Count; }
        }

        public bool Read()
        {
            if (_position < _items.Count)
            {
                _position++;
            }
            return _position < _items.Count;
        }

        public Transaction Item()
        {
            return _items[_position];
        }

        public bool HasChild(string transactionId)
        {
            return Item().Children.Any(child => child.TransactionId == transactionId);
        }

        public bool MoveChild(string transactionId)
        {
            var children = Item().Children.Where(child => child.TransactionId == transactionId).ToList();
            if (children.Count == 0)
            {
                return false;
            }
            _parents.Push(new KeyValuePair<List<Transaction>, int>(_items, _position));
            _items = children;
            _position = -1;
            return true;
        }

        public void MoveParent()
        {
            var parent = _parents.Pop();
            _items = parent.Key;
            _position = parent.Value;
        }
    }

    public interface ITransformAuditController
    {
        void OnProcess(string transformId, Transaction transaction);

        void OnInsert(string transformId, Transaction transaction);

        void OnUpdate(string transformId, Transaction transaction);

        void OnError(string transformId, Transaction transaction, string message);
    }

    public interface ITransformProcess
    {
        void Initialise(TransformDefinition transformDef, TransactionIterator iterator, bool testMode,
            eTransformErrorAction errAction, eERPUpdateOperation updateOperation, SystemConnectorDTO system,
            ITransformAuditController auditController);

        void Process();
    }

    public class AuditEvent
    {
        public string Kind { get; set; }
        public Transaction Transaction { get; set; }
        public string Message { get; set; }

        public override string ToString()
        {
            return String.Format("{0}: {1} {2}", Kind, Transaction, Message).TrimEnd();
        }
    }

    /// <summary>
    /// Records each audit event in the order it is raised.
    /// </summary>
    public class TransformAuditLog : ITransformAuditController
    {
        public readonly List<AuditEvent> Events = new List<AuditEvent>();

        public void OnProcess(string transformId, Transaction transaction)
        {
            Events.Add(new AuditEvent { Kind = "Process", Transaction = transaction });
        }

        public void OnInsert(string transformId, Transaction transaction)
        {
            Events.Add(new AuditEvent { Kind = "Insert", Transaction = transaction });
        }

        public void OnUpdate(string transformId, Transaction transaction)
        {
            Events.Add(new AuditEvent { Kind = "Update", Transaction = transaction });
        }

        public void OnError(string transformId, Transaction transaction, string message)
        {
            Events.Add(new AuditEvent { Kind = "Error", Transaction = transaction, Message = message });
        }
    }
}
