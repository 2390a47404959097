/*
 * Loads an XML setup script into ordered metatasks, plus lists of pre tasks and post tasks, and
 * runs them with weighted progress and rollback. LoadScript builds into a staging list that
 * CommitLoading publishes. Execute needs that committed list, and EnumerateFiles returns an empty
 * list until it exists. Execute records each task with the variables from just before it runs; on
 * failure or cancel, ExecuteRollback undoes the recorded tasks newest first. Tasks report progress
 * through SetupTaskArgs into OnTaskProgress, which shares the progress counters with Execute.
 */
namespace VallaVio.Targets.Shared.Script {
  using Debug;
  using Interfaces;
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Xml;
  using Templates;

  internal class SetupScript {
      /// <summary>
      /// Adds what the script needs from the core: the current variables, stored with each task for
      /// rollback, and the settings flags that widen which pre tasks may run.
      /// </summary>
      public interface ICoreEx: ICore, IVariableTranslator {
          IDictionary<string, string> GetCurrentVariables();
          PreTaskExecutionSettings OnPreTaskExecuted();
      }
      
      /// <summary>
      /// Published list read by Execute and EnumerateFiles; it is null until CommitLoading runs.
      /// </summary>
      private List<ISetupMetatask> metaTasks;
      /// <summary>
      /// Staging list filled by LoadScript. If a load throws part way, the published list is left
      /// untouched.
      /// </summary>
      private List<ISetupMetatask> metaTasksTemp;
      private readonly ICoreEx core;
      private readonly SetupTaskArgs setupTaskArgs;
      /// <summary>
      /// Started tasks in start order, each with its variable snapshot. ExecuteRollback reverses
      /// this list in place.
      /// </summary>
      private readonly List<ExecutedTaskContext> tasksExecuted = new List<ExecutedTaskContext>();
      private readonly List<IPreTask> preTasks = new List<IPreTask>(); 
      private readonly List<IPostTask> postTasks = new List<IPostTask>(); 

      /// <summary>
      /// Sum of the weights of tasks expected to run, corrected as conditions change during
      /// Execute. progressCurrent is the position within that total.
      /// </summary>
      private long progressTotal;
      private long progressCurrent;

      private ISetupMetatask executingMetatask;
      private ISetupTask executingTask;

      internal SetupScript(ISetupUI messageUi, ICoreEx core) {
          this.core = core;
          
          setupTaskArgs = new SetupTaskArgs(core, messageUi, this);
      }

      public bool HasExecutedTasks {
          get { return tasksExecuted.Count > 0; }
      }

      internal void LoadScript(XmlDocument xml) {
          SetupTarget.Log("Loading setup script ({0})", SetupTarget.GetCurrentApplicationType());

          // Every element child of the tasks element becomes a metatask, whatever its name.
          XmlElement tasks = xml.DocumentElement["tasks"];
          metaTasksTemp = new List<ISetupMetatask>();

          foreach (XmlNode child in tasks.ChildNodes) {
              if (child.NodeType != XmlNodeType.Element) continue;

              metaTasksTemp.Add(new SetupMetatask((XmlElement) child, setupTaskArgs, core));
          }
      }

      internal void CommitLoading() {
          // Without a prior LoadScript this sets metaTasks to null, so IsLoaded reports false.
          metaTasks = metaTasksTemp;
      }

      internal bool IsLoaded() {
          return metaTasks != null;
      }

      internal void LoadPreTasks(XmlElement el) {
          foreach (XmlNode child in el.ChildNodes) {
              if (child.NodeType != XmlNodeType.Element) continue;

              XmlElement node = (XmlElement) child;

              string className = node.GetAttribute("_className");
              SetupTarget.Log("Loading preTask: {0}", className);

              preTasks.Add(CreateTask<IPreTask>(className, node));
          }
      }
      internal void LoadPostTasks(XmlElement el) {
          foreach (XmlNode child in el.ChildNodes) {
              if (child.NodeType != XmlNodeType.Element) continue;

              XmlElement node = (XmlElement) child;

              string className = node.GetAttribute("_className");
              SetupTarget.Log("Loading postTask: {0}", className);

              postTasks.Add(CreateTask<IPostTask>(className, node));
          }
      }

      /// <summary>
      /// Pre task and post task types need a constructor that takes only the XML element.
      /// </summary>
      private static T CreateTask<T>(string className, XmlElement el) {
          Type type = SetupTarget.GetType(className);
          return (T) Activator.CreateInstance(type, BindingFlags.CreateInstance, null, new object[] { el }, null);
      }

      public void Execute() {
          SetupTarget.Log(DebugEvent.Script, "Running script tasks");

          // collect total weight
          Dictionary<ISetupTask, long> taskWeights = new Dictionary<ISetupTask, long>();

          // The first pass uses conditions as they stand before anything runs, so the first
          // progress report has a total. Example: a metatask with eligible tasks A (weight 30) and
          // B (weight 70) gives a total of 100.
          foreach (ISetupMetatask metatask in metaTasks)
              if (metatask.ShouldExecute(setupTaskArgs)) {
                  foreach (ISetupTask task in metatask.Tasks)
                      if (task.ShouldExecute(setupTaskArgs)) {
                          long taskWeight = task.Weight;

                          progressTotal += taskWeight;
                          taskWeights.Add(task, taskWeight);
                      }
              }

          bool rolledBack = false;
          try {
              // The second pass re-checks every condition, because tasks that ran earlier may have
              // changed variables. The totals are corrected as it goes.
              foreach (ISetupMetatask metatask in metaTasks) {
                  if (!metatask.ShouldExecute(setupTaskArgs)) {
                      SetupTarget.Log(DebugEvent.Script, "Skipping metatask: {0}", metatask.Description);

                      // A metatask that is no longer eligible removes the weights the first pass
                      // counted for its tasks.
                      foreach (ISetupTask task in metatask.Tasks) {
                          long weight;
                          if (taskWeights.TryGetValue(task, out weight)) {
                              progressTotal -= weight;
                              taskWeights.Remove(task);
                          }
                      }

                      continue;
                  }

                  SetupTarget.Log(DebugEvent.Script, "Executing metatask: {0}", metatask.Description);

                  executingMetatask = metatask;
                  foreach (ISetupTask task in metatask.Tasks) {
                      long taskWeight = task.Weight;

                      // Example: if B's condition turns false after A runs, its 70 is removed and
                      // the total falls from 100 to 30.
                      if (!task.ShouldExecute(setupTaskArgs)) {
                          SetupTarget.Log(DebugEvent.Script, "Skipping task: {0}", task);

                          if (taskWeights.ContainsKey(task)) {
                              progressTotal -= taskWeight;
                              taskWeights.Remove(task);
                          }
                          continue;
                      }

                      // A task that was ineligible in the first pass but is eligible now is added
                      // to the total here.
                      if (!taskWeights.ContainsKey(task)) {
                          taskWeights.Add(task, taskWeight);
                          progressTotal += taskWeight;
                      }

                      // Position before the task, used afterwards to credit the task with at least
                      // its full weight.
                      long currentProgress = progressCurrent;

                      // The task is recorded before it executes, so a task that fails or is
                      // canceled part way is still rolled back, with the variables from before it
                      // ran.
                      tasksExecuted.Add(new ExecutedTaskContext(task, core.GetCurrentVariables()));
                      executingTask = task;
                      core.UI.OnProgress(new ProgressData(metatask.Description, task.GetDescription(setupTaskArgs), progressCurrent, progressTotal));
                      // A false result becomes an exception. The catch below turns it into a
                      // rollback and then rethrows it to the caller.
                      if (!task.Execute(setupTaskArgs)) 
                        throw new OperationCanceledException("Install task failed: " + task.GetDescription(setupTaskArgs));

                      // Cancellation is checked only between tasks. It triggers a rollback and
                      // then returns normally instead of throwing.
                      if (core.IsCanceled(true)) {
                        rolledBack = true;
                        ExecuteRollback();
                        return;
                      }

                      // A task may report less or more than its weight through OnTaskProgress.
                      // Example: starting at 40 with weight 10, a task that reported 6 ends at 46
                      // and is raised to 50, while one that reported 12 stays at 52.
                      if (progressCurrent < currentProgress + taskWeight)
                          progressCurrent = currentProgress + taskWeight;
                  }
              }
          } catch (Exception) {
              // A rollback that threw after a cancel is not run a second time.
              if (!rolledBack)
                  ExecuteRollback();
              // Rethrows the original exception, with its stack, once the rollback has run.
              throw;
          }
      }

      private void ExecuteRollback() {
          SetupTarget.Log(DebugEvent.Script, "Running rollback");
          // Reversing in place makes the newest task roll back first, and the list stays reversed
          // afterwards.
          tasksExecuted.Reverse();

          // One args object is reused for every task, with its VariablesContext set to that task's
          // snapshot before each rollback.
          RollbackTaskArgs rollbackArgs = new RollbackTaskArgs(core, setupTaskArgs.UI, this);
          
          foreach (ExecutedTaskContext task in tasksExecuted) {
              SetupTarget.Log(DebugEvent.Script, "Rolling back: {0}", task.Task);

              string taskDesc = task.Task.GetRollbackDescription(setupTaskArgs);
              // A task whose rollback description is null is rolled back without a progress
              // update.
              if (taskDesc != null)
                  core.UI.OnProgress(new ProgressData("Common.RollbackTask.Title", taskDesc));

              rollbackArgs.VariablesContext = task.Variables;
              task.Task.Rollback(rollbackArgs);
          }

          // After the per-task rollbacks, the setup log is rolled back as a whole if it changed,
          // unless the ~noFullRollback variable parses as true.
          if (core.IO.SetupLog.HasChanged && !core.GetVariable("~noFullRollback", bool.Parse, false, false)) {
              SetupTarget.Log(DebugEvent.Script, "Performing setup log rollback");

              core.IO.SetupLog.Rollback(null);
          }
      }

      internal void ExecutePreTasks() {
          SetupTarget.Log(DebugEvent.Script, "Running pre tasks...");

          PreTaskExecutionSettings mask = PreTaskExecutionSettings.Default;
          // Text and comment are null and the counts are -1, a form ProgressData accepts without a
          // range check.
          core.UI.OnProgress(new ProgressData(null, null));
          
          foreach (IPreTask preTask in preTasks) {
              // A pre task runs only if its ExecutionSettings share a bit with the mask, and no
              // pre task is filtered while the mask is 0. Each pre task that executes can widen
              // the mask with the flags OnPreTaskExecuted returns.
              if (mask > 0 && (preTask.ExecutionSettings & mask) == 0) continue;

              if (preTask.ShouldExecute(core)) {
                  preTask.Execute(core);
                  mask |= core.OnPreTaskExecuted();
              } else {
                  SetupTarget.Log(DebugEvent.Script, "Skipping post task: {0}", preTask);
              }

              // A cancel ends the loop and returns without the final OnPreTaskExecuted call.
              if (core.IsCanceled(true)) return;
          }

          // reset mask if settings changed from last execution
          core.OnPreTaskExecuted();
      }
      internal void ExecutePostTasks() {
          SetupTarget.Log(DebugEvent.Script, "Running post tasks");
          
          foreach (IPostTask postTask in postTasks) {
              // Exceptions from a post task's Execute are swallowed, so the remaining post tasks
              // still run. ShouldExecute sits outside the try.
              if (postTask.ShouldExecute(core))
                  try {
                      postTask.Execute(core);
                  } catch {
                  }
              else {
                  SetupTarget.Log(DebugEvent.Script, "Skipping post task: {0}", postTask);
              }
          }
      }

    	public IEnumerable<FileDescription> EnumerateFiles() {
        List<FileDescription> files = new List<FileDescription>();

        // Only tasks eligible under the current variables contribute, so the list may differ from
        // what Execute runs later.
        if (metaTasks != null)
    		    foreach (ISetupMetatask metatask in metaTasks)
                if (metatask.ShouldExecute(setupTaskArgs))
        				    foreach (ISetupTask task in metatask.Tasks)
        					      if (task.ShouldExecute(setupTaskArgs))
        						        foreach (FileDescription taskFile in task.EnumerateFiles(setupTaskArgs)) {
                                bool found = false;

                                // A linear, case-insensitive, invariant-culture search. The first
                                // task to name a file keeps its entry and Size, and later
                                // duplicates are dropped.
                                for (int i = 0, c = files.Count; i < c; i++)
                                    if (files[i].Filename.Equals(taskFile.Filename, StringComparison.InvariantCultureIgnoreCase)) {
                                        found = true;
                                        break;
                                    }

                                if (!found)
                                    files.Add(taskFile);
                            }

        return files;
    	}

      /// <summary>
      /// Reached through SetupTaskArgs while a task runs. It reads executingMetatask and
      /// executingTask, which Execute sets before each task.
      /// </summary>
      internal void OnTaskProgress(long progressDelta) {
          progressCurrent += progressDelta;
        	core.UI.OnProgress(new ProgressData(executingMetatask.Description,
                                              executingTask.GetDescription(setupTaskArgs),
                                              progressCurrent, progressTotal));
      }

    	/// <summary>
    	/// Pairs a started task with the variables GetCurrentVariables returned just before it ran.
    	/// </summary>
    	private class ExecutedTaskContext {
    		private ISetupTask task;
    		private IDictionary<string, string> variables;

    		public ExecutedTaskContext(ISetupTask task, IDictionary<string, string> variables) {
    			this.task = task;
    			this.variables = variables;
    		}

    		public ISetupTask Task { get { return task; } }
    		public IDictionary<string, string> Variables { get { return variables; } }
    	}
  }
}
