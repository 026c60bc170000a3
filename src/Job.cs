/*
 * Carries one unit of work for a task: scheduling data, parameters, and the InDesign instance it
 * runs on, obtained from and returned to InddControler.
 */
using System;
using System.Collections.Generic;

namespace MelodyManager
{
	public class Job
	{
		public Job()
		{
		}

		public string JobId { get; set; }
		public string Task { get; set; }
		public int Priority { get; set; }
		public DateTime InsertionDate { get; set; }
		public string Message { get; set; }
		public DateTime ModificationDate { get; set; }
		public string Status { get; set; }
		public string File { get; set; }
		public List<Parameter> Parameters { get; set; }
		public int ProcessId { get; set; }
		public string Content { get; set; }
		public int MaxInDesignInstances { get; set; }
		public string QueueId { get; set; }
		public string GlobalQueueId { get; set; }
        private string _inDesignInstance;
        /// <summary>
        /// Reading this while it is null or empty requests an instance, which can block until one
        /// is free; with MaxInDesignInstances of 0 it stays empty and asks again on each read.
        /// </summary>
        public string InDesignInstance {
            get {
                if (string.IsNullOrEmpty(this._inDesignInstance))
                     InddControler.Current.GetInstance(this);
                return this._inDesignInstance; 
            }
            set {
                this._inDesignInstance = value;
            }
        }

        public void FreeInddInstance()
        {
            InddControler.Current.FreeInstance(this);
        } 
    }
}
