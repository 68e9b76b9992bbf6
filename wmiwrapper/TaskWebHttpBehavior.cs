using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading.Tasks;

namespace wmiwrapper
{
    /// <summary>
    /// Mono's WCF has no Task-based operations and would serialize the Task itself; this writes the
    /// task's Result as the reply. On .NET Framework the reply is already a string and nothing changes.
    /// </summary>
    class TaskWebHttpBehavior : WebHttpBehavior
    {
        protected override IDispatchMessageFormatter GetReplyDispatchFormatter(OperationDescription operationDescription, ServiceEndpoint endpoint)
        {
            var returnValue = operationDescription.Messages[1].Body.ReturnValue;
            if (returnValue.Type == typeof(Task<string>))
                returnValue.Type = typeof(string);
            return new TaskResultFormatter(base.GetReplyDispatchFormatter(operationDescription, endpoint));
        }

        class TaskResultFormatter : IDispatchMessageFormatter
        {
            private readonly IDispatchMessageFormatter _formatter;

            public TaskResultFormatter(IDispatchMessageFormatter formatter)
            {
                _formatter = formatter;
            }

            public void DeserializeRequest(Message message, object[] parameters)
            {
                _formatter.DeserializeRequest(message, parameters);
            }

            public Message SerializeReply(MessageVersion messageVersion, object[] parameters, object result)
            {
                return _formatter.SerializeReply(messageVersion, parameters, result is Task<string> task ? task.Result : result);
            }
        }
    }
}
