/*
 * Runs a per-call WCF HTTP service that queues jobs for configured tasks, reports their status,
 * cancels waiting jobs and streams a job's output file. Each new job is built from the URL's query
 * parameters and handed to Controller.InsertJobInQueue. Status reads and status changes here
 * happen inside a lock on Controller.Jobs, which is shared by every request. Input files go to
 * InputPath/jobId/: they are either moved from the task's DepositPath or written from a POST body,
 * and outputs are read from OutputPath/jobId. Most endpoints catch exceptions and return a
 * serialized SerializeException document; getResult sets a 404 or 500 status instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;
using System.Xml;
using NLog;

namespace MelodyManager
{
    /// <summary>
    /// PerCall builds a new instance for each request, so nothing survives between calls except the
    /// static logger and the static Controller members.
    /// </summary>
    [ServiceContract]
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall)]
    [System.ServiceModel.Activation.AspNetCompatibilityRequirements(RequirementsMode = AspNetCompatibilityRequirementsMode.Allowed)]
    public class Superviser
    {
        /// <summary>
        /// Static, so all per-call instances share one logger.
        /// </summary>
        static Logger log = NLog.LogManager.GetCurrentClassLogger();

        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "/output/{task}/{jobId}", ResponseFormat = WebMessageFormat.Xml)]
        [XmlSerializerFormat]
        public Stream getResult(string task, string jobId)
        {
            try
            {
                log.Info("Called URL: {0}", WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri);
                // SingleOrDefault gives null for an unknown task but throws if two configurations
                // share the same Id; that exception lands in the catch and becomes a 500.
                TaskConfiguration currentTaskConfiguration = Controller.TaskConfigurations.Where(t => t.Id == task).SingleOrDefault();
                if (currentTaskConfiguration != null)
                {
                    // CombineInFolder throws when jobId would leave OutputPath, for example
                    // "../other". The catch turns that into a 500.
                    var jobOutputFolder = new DirectoryInfo(CombineInFolder(currentTaskConfiguration.OutputPath, jobId));
                    if (jobOutputFolder.Exists)
                    {
                        var outputFiles = jobOutputFolder.GetFiles();
                        if (outputFiles.Length > 0)
                        {
                            if (outputFiles.Length>1)
                            {
                                log.Warn("More than one file have been found in '{0}' : Only first will be send", jobOutputFolder.FullName);
                            }

                            FileInfo result = outputFiles[0];
							// Extension includes the leading dot and is lowercased, so ".PDF" and
							// ".pdf" take the same lookup.
							string contentType = MimeType.Get(result.Extension.ToLower());
							// The stream is not disposed here because the framework reads it after
							// the method returns to write the response body.
							var fs =  File.OpenRead(result.FullName);
                            WebOperationContext.Current.OutgoingResponse.ContentType = contentType;
                            return fs;
                        }
						else {
							WebOperationContext.Current.OutgoingResponse.SetStatusAsNotFound(string.Format("No file found for job '{0}'",jobId));
							return null;
						}
                    }
                    else {
						WebOperationContext.Current.OutgoingResponse.SetStatusAsNotFound(string.Format("No ouputPath found for job '{0}'",jobId));
						return null;
					}
                }
				else {
					WebOperationContext.Current.OutgoingResponse.SetStatusAsNotFound(string.Format("No config Task found for job '{0}'",jobId));
					return null;
				}
            }
            catch (Exception exc)
            {
                log.Error("Get result for task '{0}':{1}",task,exc.ToString());
                // The exception message is exposed to the caller as the HTTP status description.
                WebOperationContext.Current.OutgoingResponse.StatusCode=HttpStatusCode.InternalServerError;
                WebOperationContext.Current.OutgoingResponse.StatusDescription=exc.Message;
                return null;
            }
        }

        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "info/{task}/{jobId}", ResponseFormat = WebMessageFormat.Xml)]
        [XmlSerializerFormat]
        public XmlDocument getTaskInformation(string task, string jobId)
        {
            XmlDocument result;
            try
            {
                log.Info("Called URL: {0}", WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri);
                WebOperationContext.Current.OutgoingResponse.ContentType="application/xml";
                result = renderJobInformation(jobId);
            }
            catch (Exception exc)
            {
                log.Error("GetTaskInformation for task '{0}':{1}",task,exc.ToString());
                // The content type was set before the call that can throw, so the error document
                // is still sent as application/xml.
                result = Controller.SerializeObject(typeof(SerializeException), new SerializeException(exc));
            }
            return result;
        }
        
        
        
        [XmlSerializerFormat]
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "info/{task}", ResponseFormat = WebMessageFormat.Xml)]
        public XmlDocument GetTaskInformations(string task)
        {
            XmlDocument result=null;
            try
            {
                log.Info("Called URL: {0}", WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri);
                WebOperationContext.Current.OutgoingResponse.ContentType="application/xml";
                NameValueCollection parameters=WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters;

                result=RenderJobInformation(task, parameters);
                
            }
            catch (Exception exc)
            {
                log.Error("GetTaskInformation for task '{0}':{1}",task,exc.ToString());
                result = Controller.SerializeObject(typeof(SerializeException), new SerializeException(exc));
            }
            return result;
        }

        [XmlSerializerFormat]
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/{task}/{filename}?priority={priority}", ResponseFormat = WebMessageFormat.Xml)]
        public XmlDocument addTask(string task, string filename, Int32 priority)
        {
            var jobId = Guid.NewGuid().ToString();
            XmlDocument result;
            try
            {
                log.Info("New job '{0}' for called URL: {1}", jobId, WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.ToString());
                NameValueCollection parameters = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters;
                // priority is bound as a method argument, so it is removed to keep it out of the
                // job's stored parameters.
                parameters.Remove("priority");
                CopyInputFile(jobId, task, filename);
                result = AddTaskInController(task, filename, priority, parameters, jobId);
            }
            catch (Exception exc)
            {
                log.Error("addTask with task '{0}':{1}",task,exc.ToString());
                WebOperationContext.Current.OutgoingResponse.ContentType="application/xml";
                result = Controller.SerializeObject(typeof(SerializeException), new SerializeException(exc));
            }
            return result;
        }
        
        [OperationContract]
        [WebInvoke(Method = "POST", UriTemplate = "/{task}/{filename}?priority={priority}", ResponseFormat = WebMessageFormat.Xml)]
        [XmlSerializerFormat]
        public XmlDocument addTaskWithFile(string task, string filename, Int32 priority, Stream postFile)
        {
            var jobId = Guid.NewGuid().ToString();
            XmlDocument result;
            try
            {
                log.Info("New job '{0}' for called URL: {1}", jobId, WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.ToString());
                TaskConfiguration currentTaskConfiguration = Controller.TaskConfigurations.Where(t => t.Id == task).SingleOrDefault();
                if (currentTaskConfiguration != null)
                {
                    // The whole upload is buffered in memory so that CopyInputFile can seek to its
                    // start before writing.
                    using (MemoryStream ms = new MemoryStream())
                    {
                        postFile.CopyTo(ms);
                        CopyInputFile(jobId, task, filename, ms);
                    }
                    NameValueCollection parameters = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters;
                    parameters.Remove("priority");
                    result = AddTaskInController(task, filename, priority, parameters, jobId);
                }
                else
                {
                    throw new Exception("Unknow Task '" + task + "', please check config file");
                }
            }
            catch (Exception exc)
            {
                log.Error("addTaskWithFile for task '{0}':{1}",task,exc.ToString());
                WebOperationContext.Current.OutgoingResponse.ContentType="application/xml";
                result = Controller.SerializeObject(typeof(SerializeException), new SerializeException(exc));
            }
            return result;
        }

        [XmlSerializerFormat]
        [OperationContract]
        [WebInvoke(Method = "GET", UriTemplate = "/{task}?priority={priority}", ResponseFormat = WebMessageFormat.Xml)]
        public XmlDocument addTaskWithoutFile(string task, Int32 priority)
        {
            var jobId = Guid.NewGuid().ToString();
            XmlDocument result;
            try
            {
                log.Info("New job '{0}' for called URL: {1}", jobId, WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.ToString());
                NameValueCollection parameters = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters;
                parameters.Remove("priority");
                result = AddTaskInController(task, null, priority, parameters, jobId);
            }
            catch (Exception exc)
            {
                log.Error("addTaskWithoutFile for task '{0}':{1}",task,exc.ToString());
                WebOperationContext.Current.OutgoingResponse.ContentType="application/xml";
                result = Controller.SerializeObject(typeof(SerializeException), new SerializeException(exc));
            }
            return result;
        }
        
        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "/cancel/{task}", ResponseFormat = WebMessageFormat.Xml)]
        [XmlSerializerFormat]
        public XmlDocument CancelTasks(string task)
        {
            try
            {
                log.Info("Cancel task '{0}' for called URL: {1}", task, WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.ToString());
                
                NameValueCollection parameters = WebOperationContext.Current.IncomingRequest.UriTemplateMatch.QueryParameters;
                return CancelTaskInController(task, parameters);
            }
            catch (Exception exc)
            {
                log.ErrorException(String.Format("CancelTask for task '{0}'",task),exc);
                WebOperationContext.Current.OutgoingResponse.ContentType="application/xml";
                return Controller.SerializeObject(typeof(SerializeException), new SerializeException(exc));
            }
        }

        [OperationContract]
        [WebInvoke(Method = "GET",
            UriTemplate = "/cancel/{task}/{jobId}", ResponseFormat = WebMessageFormat.Xml)]
        [XmlSerializerFormat]
        public XmlDocument CancelTask(string task, string jobId)
        {
            try
            {
                log.Info("Cancel job '{0}' for called URL: {1}", jobId, WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.ToString());
                return CancelTaskInController(task, jobId);
            }
            catch (Exception exc)
            {
                log.ErrorException(String.Format("CancelTask for task '{0}'", task), exc);

                WebOperationContext.Current.OutgoingResponse.ContentType = "application/xml";
                return Controller.SerializeObject(typeof(SerializeException), new SerializeException(exc));
            }
        }
        
        #region Controller

        /// <summary>
        /// Builds a Job from the request and inserts it into the controller queue. It returns that
        /// job's rendered status, either at once or, when synchrone is true, only after the job
        /// finishes.
        /// </summary>
        private XmlDocument AddTaskInController(string task, string filename, Int32 priority, NameValueCollection parameters, string jobId)
        {
            bool returnResult = false;
            try
            {
                // Convert.ToBoolean gives false for a missing (null) value and accepts
                // "true"/"false" in any case. Any other text throws, the empty catch keeps
                // returnResult false, and "synchrone" then stays in the collection and is stored
                // as a job parameter.
                returnResult = Convert.ToBoolean(parameters["synchrone"]);
                parameters.Remove("synchrone");
            }
            catch { }

            // Absent queue ids become empty strings, which the status and cancel filters treat as
            // "no filter".
            string globalQueueId=string.Empty;
            if (parameters["globalQueueId"] != null)
            {
                globalQueueId = parameters["globalQueueId"];
                parameters.Remove("globalQueueId");
            }

            string queueId=string.Empty;
            if (parameters["queueId"] != null)
            {
                queueId = parameters["queueId"];
                parameters.Remove("queueId");
            }

            XmlDocument result;
            try
            {
                var job = new Job();
                job.JobId = jobId;
                job.Task = task;
                job.Priority = priority;
                job.InsertionDate = DateTime.Now;
                job.ModificationDate = DateTime.Now;
                job.Status = "waiting";
                job.Message = String.Empty;
                job.File = filename;
                job.QueueId = queueId;
                job.GlobalQueueId = globalQueueId;
                // Only keys not removed above become parameters. If a key is repeated, the
                // NameValueCollection indexer joins its values with commas, so ?a=1&a=2 stores a =
                // "1,2".
                var data = new List<Parameter>(parameters.Count);
                foreach (string key in parameters)
                {
                    data.Add(new Parameter() { Key = key, Value = parameters[key] });
                }
                job.Parameters = data;           
                
                // The job starts as "waiting" with both dates set to now; the rank in
                // renderJobInformation compares InsertionDate.
                Controller.InsertJobInQueue(job);
                
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/xml";
                // In synchronous mode the request thread polls every 100 ms until the status
                // leaves "waiting" and "processing". The loop has no time limit: it ends only when
                // the status changes or the job leaves Controller.Jobs, which throws.
                if (returnResult)
                {
                    Job runningJob = null;
                    // The lock is taken only for each lookup. Status is then read from the shared
                    // Job object without the lock.
                    lock (Controller.Jobs)
                    {
                        runningJob = Controller.Jobs.Where(jb => jb.JobId == jobId).SingleOrDefault();
                    }
                    if (runningJob != null)
                    {
                        while (string.Compare(runningJob.Status, "processing") == 0 || string.Compare(runningJob.Status, "waiting") == 0)
                        {
                            System.Threading.Thread.Sleep(100);
                            lock (Controller.Jobs)
                            {
                                runningJob = Controller.Jobs.Where(jb => jb.JobId == jobId).SingleOrDefault();
                            }
                            if (runningJob == null)
                                throw new Exception("job id not found in queue");
                        }
                    }
                    else
                        throw new Exception("job id not found in queue");

                    result = renderJobInformation(jobId);
                }
                else
                    result = renderJobInformation(jobId);
            }
            catch (Exception exc)
            {
                log.Error("addTaskInController for task '{0}' with file '{1}' :{2}",task,filename,exc.ToString());
                // Errors are logged here and rethrown, so the calling endpoint serializes them
                // into its error document.
                throw exc;
            }
            return result;
        } 
        
        /// <summary>
        /// Serializes one job's status into a Result. It returns null, after logging, on any
        /// failure, including an unknown jobId.
        /// </summary>
        private XmlDocument renderJobInformation(string jobId)
        {
            Result result = new Result();
            XmlDocument document;
            try
            {
                Job jobToRender = null;
                lock (Controller.Jobs)
                {
                    jobToRender = Controller.Jobs.Where(job => job.JobId == jobId).SingleOrDefault();
                    // When no job matches, jobToRender is null and this line throws. The catch
                    // below turns that into a null document.
                    if (jobToRender.Status == "waiting")
                    {
                        // Index is the job's 1-based position in its task's waiting queue. It
                        // counts waiting jobs of the same task with a Priority no higher and an
                        // InsertionDate no later, the job itself included. Example: A (priority 1,
                        // 10:00), B (2, 10:01), C (2, 10:02) gives C an index of 3. A priority-1
                        // job inserted at 10:03 would not be counted for C.
                        var jobQuery = Controller.Jobs.Where(job => job.Status == "waiting" && job.Task == jobToRender.Task && job.Priority <= jobToRender.Priority && job.InsertionDate <= jobToRender.InsertionDate);
                        result.Index = jobQuery.Count();
                    }
                    else
                        result.Index = 0;
                }
                result.jobId = jobToRender.JobId;
                result.Message = jobToRender.Message;
                result.Status = jobToRender.Status;
                result.Content = jobToRender.Content;
                document = Controller.SerializeObject(typeof(Result), result);
            }
            catch (Exception exc)
            {
                log.Error("renderJobInformation for job '{0}' :{1}",jobId,exc.ToString());
                document = null;
            }
            return document;
        }

        /// <summary>
        /// Renders several jobs with the same index rule as renderJobInformation. The lock is held
        /// across the whole loop, so every index comes from one consistent view of the queue. An
        /// empty list serializes as an empty list, and a failure returns null.
        /// </summary>
        private XmlDocument RenderJobInformation(List<Job> jobList)
        {
            List<Result> result = new List<Result>();
            try
            {
                lock (Controller.Jobs)
                {
                    foreach (Job jobToRender in jobList)
                    {
                        Result jobResult = new Result();
                        if (jobToRender.Status == "waiting")
                        {
                            var jobQuery = Controller.Jobs.Where(jb => jb.Status == "waiting" && jb.Task == jobToRender.Task && jb.Priority <= jobToRender.Priority && jb.InsertionDate <= jobToRender.InsertionDate);
                            jobResult.Index = jobQuery.Count();
                        }
                        else
                            jobResult.Index = 0;
                        jobResult.jobId = jobToRender.JobId;
                        jobResult.Message = jobToRender.Message;
                        jobResult.Status = jobToRender.Status;
                        jobResult.Content = jobToRender.Content;
                        result.Add(jobResult);
                    }
                }
                return Controller.SerializeObject(typeof(List<Result>), result);
            }
            catch (Exception exc)
            {
                log.ErrorException("renderJobInformation for jobs", exc);
                return null;
            }
        }

        /// <summary>
        /// Selects the task's jobs and narrows them with optional filters that combine with AND.
        /// Each filter is an exact, case-sensitive string match, and an absent or empty value skips
        /// that filter.
        /// </summary>
        private XmlDocument RenderJobInformation(string task, NameValueCollection parameters)
        {
            try
            {
                List<Job> jobList;
                string status = string.Empty;
                if (parameters["status"] != null)
                {
                    status = parameters["status"];
                    parameters.Remove("status");
                }

                string globalQueueId=string.Empty;
                if (parameters["globalQueueId"] != null)
                {
                    globalQueueId = parameters["globalQueueId"];
                    parameters.Remove("globalQueueId");
                }

                string queueId=string.Empty;
                if (parameters["queueId"] != null)
                {
                    queueId = parameters["queueId"];
                    parameters.Remove("queueId");
                }
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/xml";
                lock (Controller.Jobs)
                {
                    // ToList copies the matches while the lock is held. The later filtering then
                    // works on this snapshot, although the Job objects themselves are still
                    // shared.
                    jobList = Controller.Jobs.Where(jb => jb.Task == task).ToList();

                    if (!string.IsNullOrEmpty(status))
                        jobList = jobList.Where(jb => jb.Status == status).ToList();

                    if (!string.IsNullOrEmpty(globalQueueId))
                        jobList = jobList.Where(jb => jb.GlobalQueueId == globalQueueId).ToList();

                    if (!string.IsNullOrEmpty(queueId))
                        jobList = jobList.Where(jb => jb.QueueId == queueId).ToList();

                }
                // Called after this lock is released; the callee takes its own lock on
                // Controller.Jobs.
                return RenderJobInformation(jobList);
            }
            catch (Exception exc)
            {
                log.ErrorException("renderJobInformation for jobs", exc);
                return null;
            }
        }

        /// <summary>
        /// Prepares InputPath/jobId for a job, creating both folders if needed. With a filename and
        /// no content, it moves the file from DepositPath. With content, it writes the stream to
        /// that name. Without a filename, it only creates the folder.
        /// </summary>
        private void CopyInputFile(string jobId, string task, string filename, Stream fileContent = null)
        {
            TaskConfiguration currentTaskConfiguration = Controller.TaskConfigurations.Where(t => t.Id == task).SingleOrDefault();
            string inputFile = null;
            if (currentTaskConfiguration != null)
            {
                Directory.CreateDirectory(currentTaskConfiguration.InputPath);

                // jobId is a fresh GUID string from the callers, so it is combined directly. The
                // user-supplied filename goes through CombineInFolder.
                inputFile = Path.Combine(currentTaskConfiguration.InputPath, jobId);
                Directory.CreateDirectory(inputFile);

                if (filename != null)
                {
                    inputFile = CombineInFolder(inputFile, filename);
                    if (fileContent == null)
                    {
                        string src = CombineInFolder(currentTaskConfiguration.DepositPath, filename);
                        // File.Move throws if the source is missing or the target already exists.
                        // The exception reaches the endpoint before the job is queued.
                        File.Move(src, inputFile);
                    }
                    else
                    {
                        using (FileStream fs = File.Create(inputFile))
                        {
                            // After CopyTo the MemoryStream's position is at its end, so without
                            // this seek nothing would be written.
                            fileContent.Seek(0, SeekOrigin.Begin);
                            fileContent.CopyTo(fs);
                        }
                    }
                }
            }
            else
            {
                // An unknown task fails before any folder is created.
                throw new Exception("Unknow task '" + task + "': please check config file");
            }
        }

        /// <summary>
        /// Joins a name to a base folder and rejects results outside it. An empty base means the
        /// current directory. Example with base "C:\in": "a.txt" gives "C:\in\a.txt", while
        /// "..\x.txt" resolves to "C:\x.txt" and throws. A rooted name replaces the base in
        /// Path.Combine and is rejected unless it lies inside the base.
        /// </summary>
        private static string CombineInFolder(string baseFolder, string name)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            // The trailing separator makes the prefix test exact, so a base of "C:\in" does not
            // accept "C:\input\x".
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(root, name));
            // The comparison ignores case, so "C:\IN\a" counts as inside "C:\in\".
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Exception(string.Format("Invalid path '{0}'", name));
            return fullPath;
        }

        /// <summary>
        /// Marks one job "canceled" only if it is still waiting. A processing or finished job is
        /// left as it is but still rendered, so the caller sees its real status. An unknown id
        /// throws, and the error is logged and rethrown to CancelTask.
        /// </summary>
        private XmlDocument CancelTaskInController(string task, string jobId)
        {
            try
            {
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/xml";
                Job job = null;
                lock (Controller.Jobs)
                {
                    job = Controller.Jobs.Where(jb => jb.JobId == jobId).SingleOrDefault();
                    if (job != null)
                    {
                        if (job.Status.Equals("waiting"))
                        {
                            job.Status = "canceled";
                            job.ModificationDate = DateTime.Now;
                        }
                    }
                    else
                        throw new Exception(string.Format("job id '{0}' not found in queue", jobId));
                }
                // Rendering happens after the lock is released. A cancelled job renders with index
                // 0.
                return renderJobInformation(jobId);
            }
            catch (Exception exc)
            {
                log.ErrorException(String.Format("CancelTaskInController for task '{0}' with jobId '{1}'", task, jobId), exc);
                throw;
            }
        }

        /// <summary>
        /// Cancels every waiting job of the task that matches the optional queue filters. The
        /// status change and the selection happen under one lock, so a job cannot start between
        /// being chosen and being cancelled by this loop.
        /// </summary>
        private XmlDocument CancelTaskInController(string task, NameValueCollection parameters)
        {
            try
            {
                string globalQueueId = string.Empty;
                if (parameters["globalQueueId"] != null)
                {
                    globalQueueId = parameters["globalQueueId"];
                    parameters.Remove("globalQueueId");
                }

                string queueId = string.Empty;
                if (parameters["queueId"] != null)
                {
                    queueId = parameters["queueId"];
                    parameters.Remove("queueId");
                }
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/xml";
                List<Job> jobList = null;
                lock (Controller.Jobs)
                {
                    // The fixed "waiting" filter means jobs that are processing or finished are
                    // never touched. With no match, the result is an empty list.
                    jobList = Controller.Jobs.Where(jb => jb.Task == task && jb.Status == "waiting").ToList();

                    if (!string.IsNullOrEmpty(globalQueueId))
                        jobList = jobList.Where(jb => jb.GlobalQueueId == globalQueueId).ToList();

                    if (!string.IsNullOrEmpty(queueId))
                        jobList = jobList.Where(jb => jb.QueueId == queueId).ToList();
                    
                    foreach (Job job in jobList)
                    {
                        job.Status = "canceled";
                        job.ModificationDate = DateTime.Now;
                    }
                }
                // The returned list holds only the jobs just cancelled, each with index 0.
                return RenderJobInformation(jobList);
            }
            catch (Exception exc)
            {
                log.ErrorException(String.Format("CancelTaskInController for task '{0}'", task), exc);
                throw;
            }
        }
        #endregion
    }
}
