// Stand-in for ootii's Message Dispatcher (com.ootii.Messages): listeners per message type;
// a delay of 0 sends at once, any other delay queues the message for later frames.
using System.Collections.Generic;
using UnityEngine;

namespace com.ootii.Messages
{
    public delegate void MessageHandler(IMessage rMessage);

    public interface IMessage
    {
        string Type { get; set; }
        object Data { get; set; }
        float Delay { get; set; }
    }

    public class Message : IMessage
    {
        public string Type { get; set; }
        public object Data { get; set; }
        public float Delay { get; set; }
    }

    public static class MessageDispatcher
    {
        private static readonly Dictionary<string, List<MessageHandler>> _handlers = new Dictionary<string, List<MessageHandler>>();
        private static readonly List<IMessage> _queued = new List<IMessage>();
        private static MessageDispatcherStub _stub;

        public static void AddListener(string rMessageType, MessageHandler rHandler)
        {
            List<MessageHandler> list;
            if (!_handlers.TryGetValue(rMessageType, out list))
                _handlers[rMessageType] = list = new List<MessageHandler>();
            list.Add(rHandler);
        }

        public static void RemoveListener(string rMessageType, MessageHandler rHandler)
        {
            List<MessageHandler> list;
            if (_handlers.TryGetValue(rMessageType, out list))
                list.Remove(rHandler);
        }

        public static void SendMessage(string rType, float rDelay = 0f)
        {
            SendMessage(null, rType, null, rDelay);
        }

        public static void SendMessage(object rSender, string rType, object rData, float rDelay)
        {
            SendMessage(new Message { Type = rType, Data = rData, Delay = rDelay });
        }

        public static void SendMessage(IMessage rMessage)
        {
            if (rMessage.Delay != 0f)
            {
                // A negative delay means the next update.
                if (_stub == null)
                {
                    var go = new GameObject("MessageDispatcherStub");
                    Object.DontDestroyOnLoad(go);
                    _stub = go.AddComponent<MessageDispatcherStub>();
                }
                _queued.Add(rMessage);
                return;
            }

            List<MessageHandler> list;
            if (!_handlers.TryGetValue(rMessage.Type, out list))
                return;
            // A copy, so handlers may add or remove listeners while the message goes out.
            foreach (var handler in list.ToArray())
                handler(rMessage);
        }

        /// <summary>Counts queued messages down by the frame time and sends those that are due.</summary>
        public static void Update()
        {
            foreach (var message in _queued.ToArray())
            {
                message.Delay = message.Delay < 0f ? 0f : Mathf.Max(0f, message.Delay - Time.deltaTime);
                if (message.Delay > 0f)
                    continue;
                _queued.Remove(message);
                SendMessage(message);
            }
        }
    }

    /// <summary>Hidden object whose Update drives the dispatcher's queue.</summary>
    public class MessageDispatcherStub : MonoBehaviour
    {
        public void Update()
        {
            MessageDispatcher.Update();
        }
    }
}
