// Stand-in for the shell's messaging library: message descriptors and responses, the
// dispatchers that call registered targets by method name, and the message boards.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Xml;
using System.Xml.XPath;

namespace Sage.Messaging
{
    public class MessageTypeDescriptor
    {
        private readonly string _messageId;

        public MessageTypeDescriptor(string messageId)
        {
            _messageId = messageId;
        }

        public string Xml
        {
            get { return "<MessageTypeDescriptor><MessageId>" + System.Security.SecurityElement.Escape(_messageId) + "</MessageId></MessageTypeDescriptor>"; }
        }
    }

    public interface IMessageTypeDescriptorReader
    {
        string MessageId { get; }
        MessageIterator Select(string xpath);
    }

    public class MessageIterator
    {
        private readonly XPathNodeIterator _iterator;

        internal MessageIterator(XPathNodeIterator iterator)
        {
            _iterator = iterator;
        }

        public bool MoveNext()
        {
            return _iterator.MoveNext();
        }

        public string Value
        {
            get { return _iterator.Current.Value; }
        }
    }

    public class MessageTypeDescriptorReader : IMessageTypeDescriptorReader
    {
        private readonly XPathNavigator _navigator;

        public MessageTypeDescriptorReader(string xml)
        {
            _navigator = new XPathDocument(new System.IO.StringReader(xml)).CreateNavigator();
        }

        public string MessageId
        {
            get
            {
                XPathNavigator node = _navigator.SelectSingleNode("//MessageId");
                return node == null ? string.Empty : node.Value;
            }
        }

        public MessageIterator Select(string xpath)
        {
            return new MessageIterator(_navigator.Select(xpath));
        }
    }

    public class ReturnParam
    {
        public readonly string Name;
        public readonly string Value;
        public readonly string Type;

        public ReturnParam(string name, string value, string type)
        {
            Name = name;
            Value = value;
            Type = type;
        }
    }

    public class SuccessResponse
    {
        private readonly string _targetId;
        private readonly List<ReturnParam> _returnParams = new List<ReturnParam>();

        public SuccessResponse() : this(string.Empty)
        {
        }

        public SuccessResponse(string targetId)
        {
            _targetId = targetId;
        }

        public List<ReturnParam> ReturnParams
        {
            get { return _returnParams; }
        }

        public string Xml
        {
            get
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Response");
                root.SetAttribute("Status", "Success");
                root.SetAttribute("TargetId", _targetId);
                foreach (ReturnParam param in _returnParams)
                {
                    XmlElement element = doc.CreateElement("ReturnParam");
                    element.SetAttribute("Name", param.Name);
                    element.SetAttribute("Type", param.Type);
                    element.InnerText = param.Value ?? string.Empty;
                    root.AppendChild(element);
                }
                doc.AppendChild(root);
                return doc.OuterXml;
            }
        }
    }

    public class ErrorResponse
    {
        private readonly string _targetId;
        private readonly string _text;

        public ErrorResponse(string targetId, string text)
        {
            _targetId = targetId;
            _text = text;
        }

        public string Xml
        {
            get
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Response");
                root.SetAttribute("Status", "Error");
                root.SetAttribute("TargetId", _targetId);
                root.InnerText = _text;
                doc.AppendChild(root);
                return doc.OuterXml;
            }
        }
    }

    public interface IMessageTargetDispatcher
    {
        void RegisterMessageTargetWithReturnDelegate(string messageId, object target, string methodName);
        void UnRegisterMessageTargetWithReturnDelegate(string messageId, object target, string methodName);
        void RegisterMessageTargetDelegate(string messageId, object target, string methodName);
    }

    public interface IMessageTargetDispatchers
    {
        IMessageTargetDispatcher this[string name] { get; }
    }

    /// <summary>Calls the named method of each target registered for a message ID.</summary>
    public class MessageTargetDispatcher : IMessageTargetDispatcher
    {
        private class Target
        {
            public object Instance;
            public string Method;
        }

        private readonly Dictionary<string, List<Target>> _targets = new Dictionary<string, List<Target>>();

        public void RegisterMessageTargetWithReturnDelegate(string messageId, object target, string methodName)
        {
            RegisterMessageTargetDelegate(messageId, target, methodName);
        }

        public void RegisterMessageTargetDelegate(string messageId, object target, string methodName)
        {
            lock (_targets)
            {
                List<Target> list;
                if (!_targets.TryGetValue(messageId, out list))
                {
                    _targets[messageId] = list = new List<Target>();
                }
                list.Add(new Target { Instance = target, Method = methodName });
            }
        }

        public void UnRegisterMessageTargetWithReturnDelegate(string messageId, object target, string methodName)
        {
            lock (_targets)
            {
                List<Target> list;
                if (_targets.TryGetValue(messageId, out list))
                {
                    list.RemoveAll(t => t.Instance == target && t.Method == methodName);
                }
            }
        }

        /// <summary>Calls every target of the message; the answer is the last one that is not empty.</summary>
        public string Dispatch(string messageId, string xml, object argument)
        {
            List<Target> list;
            lock (_targets)
            {
                if (!_targets.TryGetValue(messageId, out list))
                {
                    return null;
                }
                list = new List<Target>(list);
            }
            string answer = null;
            foreach (Target target in list)
            {
                MethodInfo method = FindMethod(target.Instance.GetType(), target.Method);
                try
                {
                    string result = method.Invoke(target.Instance, new object[] { xml, argument }) as string;
                    if (!string.IsNullOrEmpty(result))
                    {
                        answer = result;
                    }
                }
                catch (TargetInvocationException e)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
            }
            return answer;
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            for (; type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, new Type[] { typeof(string), typeof(object) }, null);
                if (method != null)
                {
                    return method;
                }
            }
            throw new MissingMethodException(name);
        }
    }
}

namespace Sage.Messaging.Shared
{
    using Sage.Messaging;

    public class MessageSentEventArgs : EventArgs
    {
        public string Board;
        public string MessageId;
        public object Argument;
    }

    /// <summary>A message board: sends a message to the targets registered on its dispatcher.</summary>
    public class MessageBoard
    {
        private readonly string _name;
        private readonly MessageTargetDispatcher _dispatcher = new MessageTargetDispatcher();

        public event EventHandler<MessageSentEventArgs> MessageSent;

        public MessageBoard(string name)
        {
            _name = name;
        }

        public MessageTargetDispatcher Dispatcher
        {
            get { return _dispatcher; }
        }

        public string SendMessage(string xml, object argument)
        {
            string messageId = new MessageTypeDescriptorReader(xml).MessageId;
            EventHandler<MessageSentEventArgs> handler = MessageSent;
            if (handler != null)
            {
                handler(this, new MessageSentEventArgs { Board = _name, MessageId = messageId, Argument = argument });
            }
            return _dispatcher.Dispatch(messageId, xml, argument);
        }
    }
}
