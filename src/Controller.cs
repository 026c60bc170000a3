using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Configuration;
using System.Web.Hosting;
using NLog;

namespace MelodyManager
{
	public static class Controller
	{
		private static Logger log = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Defaults to 12 hours when the setting is absent. The setting is parsed with the current
		/// culture's decimal separator.
		/// </summary>
		private static readonly double maxHourInQueue = Convert.ToDouble(ConfigurationManager.AppSettings["MelodyManager.MaxHourInQueue"] ?? "12");

		public static List<TaskConfiguration> TaskConfigurations = null;
		public static List<Job> Jobs = null;

		public static XmlDocument SerializeObject(Type type, object o)
		{
			XmlSerializer xs = new XmlSerializer(type);
			MemoryStream ms = new MemoryStream();
			xs.Serialize(ms, o);
			ms.Seek(0, SeekOrigin.Begin);

			XmlDocument myXmlDocument = new XmlDocument();
			myXmlDocument.Load(ms);
			ms.Close();
			return myXmlDocument;
		}

		public static void InsertJobInQueue(Job job)
		{
			//Attente du lock
			try
			{
				lock (Jobs)
					Jobs.Add(job);
				// Runs after every insertion, so finished jobs are cleaned up only when new work
				// arrives. It takes the lock again on its own.
				clearQueue();
			}
			catch (Exception ex)
			{
				log.ErrorException("InsertJobinQueue problem", ex);
				throw ex;
			}
		}

		public static void clearQueue()
		{
			// Removes every job inserted more than maxHourInQueue hours ago whose status is
			// anything other than "waiting". Waiting jobs never expire here.
			lock (Jobs)
				Jobs.RemoveAll(x => (DateTime.Now - x.InsertionDate).TotalHours > maxHourInQueue && x.Status != "waiting");
		}

		public static void UpdateJobStatus(Job job) {
			//Attente du lock
			try
			{
				lock (Jobs)
				{
					// Replaces by JobId, so any duplicate entries collapse into one. Position in
					// the list does not matter because GetNextJob sorts.
					Jobs.RemoveAll(x => x.JobId == job.JobId);
					job.ModificationDate = DateTime.Now;
					Jobs.Add(job);
					
				}
			}
			catch (Exception ex)
			{
				log.ErrorException("Update problem", ex);
				throw ex;
			}
		}

		/// <summary>
		/// Picking the job and marking it "processing" happen under one lock, so two callers never
		/// receive the same job. A lower Priority value wins; for example, 1 is taken before 2.
		/// Among equal priorities, the oldest InsertionDate wins.
		/// </summary>
		public static Job GetNextJob(string task) {
			try {
				Job nextJob = null;

				//Attente du lock
				lock (Jobs)
				{
					if (Jobs.Count == 0)
						return null;

					//recherche les jobs de la meme tache
					//recupere le premier job en attente, le plus prioritaire, le plus vieux dans la file
					var jobFound = Jobs.FindAll(j => j.Task == task && j.Status == "waiting").OrderBy( j => j.Priority ).ThenBy( j => j.InsertionDate );

					//recherche les jobs de la meme queue
					foreach (Job job in jobFound)
					{
						//le job ne fait pas partie d'une queue de job, on a trouve le job le plus prioritaire
						if (string.IsNullOrWhiteSpace(job.GlobalQueueId) && string.IsNullOrWhiteSpace(job.QueueId))
						{
							nextJob = job;
							break;
						}
						//le job fait partie d'une queue de job globale
						else if (!string.IsNullOrWhiteSpace(job.GlobalQueueId))
						{
							//y a t'il deja un job en traitement dans cette queue ?
							if (Jobs.Find(j => j.Status == "processing" && j.GlobalQueueId == job.GlobalQueueId) != null)
								continue;
							nextJob = job;
							break;
						}
						//le job fait partie d'une queue de job a traiter parmi les machines de la meme tache
						else
						{
							//y a t'il deja un job en traitement dans cette queue ?
							if (Jobs.Find(j => j.Task == task && j.Status == "processing" && j.QueueId == job.QueueId) == null)
							{
								nextJob = job;
								break;
							}
						}
					}

					if (nextJob != null)
					{
						nextJob.Status = "processing";
						nextJob.ModificationDate = DateTime.Now;
					}
				}

				//retourne le job choisi
				return nextJob;
			}
			catch (Exception ex)
			{
				log.ErrorException("Problem with Enqueue", ex);
				throw ex;
			}
		}

	}
}
