/*
 * Replacement, written from its callers, for the maker's shared library: not the real thing.
 * What one socket message's workers share: the store of requests and answers, one semaphore per
 * request type, the error reply, and the base of every worker with its error answers.
 */
using Integrate.SharedSchemas.SocketReturns;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Integrate.SharedFunctions
{
    /// <summary>
    /// Safe from many threads. Answers are read one per call, in the order they came.
    /// </summary>
    public class ReturnReturns
    {
        private readonly object _lock = new object();
        private readonly List<Query> _requests = new List<Query>();
        private readonly List<SocketReturn> _returns = new List<SocketReturn>();

        public void AddRequest(Query query)
        {
            lock (_lock)
            {
                _requests.Add(query);
            }
        }

        /// <summary>
        /// The request's JSON, or null when no request has that id.
        /// </summary>
        public string ReadRequest(string requestId)
        {
            lock (_lock)
            {
                return _requests.FirstOrDefault(request => request.RequestId == requestId)?.Request;
            }
        }

        public void AddReturn(SocketReturn socketReturn)
        {
            lock (_lock)
            {
                _returns.Add(socketReturn);
            }
        }

        /// <summary>
        /// Takes the request's oldest answer; the given one stays when there is none.
        /// </summary>
        public void ReadReturn(string requestId, ref SocketReturn socketReturn)
        {
            lock (_lock)
            {
                SocketReturn found = _returns.FirstOrDefault(answer => answer.RequestId == requestId);
                if (found != null)
                {
                    _returns.Remove(found);
                    socketReturn = found;
                }
            }
        }
    }

    public static class SemaphoreManager
    {
        private static readonly ConcurrentDictionary<string, SemaphoreSlim> _semaphores = new ConcurrentDictionary<string, SemaphoreSlim>();

        /// <summary>
        /// Null until one is added for that resource.
        /// </summary>
        public static SemaphoreSlim GetSemaphoreByResource(string resource)
        {
            return _semaphores.TryGetValue(resource, out SemaphoreSlim semaphore) ? semaphore : null;
        }

        public static void AddSemaphoreForResource(string resource, SemaphoreSlim semaphore)
        {
            _semaphores.TryAdd(resource, semaphore);
        }
    }

    public class ErrorGenerator
    {
        private readonly Log _log;
        private readonly List<string> _integrationSets = new List<string>();
        private readonly List<string> _requests = new List<string>();

        public ErrorGenerator(Log log)
        {
            _log = log;
        }

        public void AddIntegrationSet(string integrationSetJson)
        {
            _integrationSets.Add(integrationSetJson);
        }

        /// <summary>
        /// A null request is kept too, and left out of the error.
        /// </summary>
        public void AddRequest(string requestJson)
        {
            _requests.Add(requestJson);
        }

        /// <summary>
        /// A JSON object with the error and the request and integration ids seen so far; nothing
        /// else of the integrations, so never a password.
        /// </summary>
        public string GetError(Exception ex)
        {
            var error = new JObject
            {
                ["error"] = ex.Message,
                ["request_ids"] = new JArray(_requests.Where(request => request != null).Select(request => (string)JObject.Parse(request)["request_id"])),
                ["integration_ids"] = new JArray(_integrationSets.Select(set => (string)JObject.Parse(set)["_id"]))
            };
            _log.DebugLogMessage("ErrorGenerator", error.ToString(Formatting.None));
            return error.ToString(Formatting.None);
        }
    }

    public class BaseWorker
    {
        protected readonly Log _log;
        protected readonly ReturnReturns _returns;
        protected readonly string _requestId;
        protected readonly string _integrationId;
        protected readonly string _queryType;
        protected ErrorGenerator _errorGenerator;

        public BaseWorker(Log log, ReturnReturns returns, string requestId, string integrationId, string queryType)
        {
            _log = log;
            _returns = returns;
            _requestId = requestId;
            _integrationId = integrationId;
            _queryType = queryType;
        }

        public void SetError(ErrorGenerator errorGenerator)
        {
            _errorGenerator = errorGenerator;
        }

        protected void NoApiReturn()
        {
            AddErrorReturn("no such API");
        }

        protected void DeprecatedApiReturn()
        {
            AddErrorReturn("deprecated");
        }

        protected void IntFailedReturn(string message = null)
        {
            AddErrorReturn(message == null ? "integration failed" : "integration failed: " + message);
        }

        /// <summary>
        /// Adds the request's answer: a JSON error object naming request, integration, type and reason.
        /// </summary>
        private void AddErrorReturn(string reason)
        {
            var error = new JObject
            {
                ["request_id"] = _requestId,
                ["integration_id"] = _integrationId,
                ["type"] = _queryType,
                ["error"] = reason
            };
            _returns.AddReturn(new SocketReturn { RequestId = _requestId, ReturnJson = error.ToString(Formatting.None) });
        }
    }
}
