/*
 * Base for conditional setup tasks. Rollback is done either by the task itself or by custom tasks
 * declared as child rollback elements. The constructor builds those custom tasks, and Rollback
 * runs them, or calls DoRollback when none were declared.
 */
using System.Collections.Generic;
using System.Xml;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Script;

namespace VallaVio.Targets.Shared.Templates
{
  public abstract class SetupTask : ConditionalEntity, ISetupTask
  {
    private List<ISetupTask> customRollbackTasks;

    protected SetupTask(XmlElement el, ISetupTaskArgs args) : base(el)
    {
      // Unlike the base constructor, which accepts a null element, this loop needs a non-null
      // element.
      foreach (XmlNode node in el.ChildNodes)
      {
        if (node.NodeType != XmlNodeType.Element || node.Name != "rollback")
          continue;

        if (customRollbackTasks == null)
          customRollbackTasks = new List<ISetupTask>();

        customRollbackTasks.Add(SetupMetatask.CreateTask((XmlElement)node, args));
      }
    }

    public void Rollback(ISetupTaskArgs args)
    {
      // Declared rollback tasks replace DoRollback entirely. Each one is checked and run on its
      // own and its exceptions are swallowed, so one failing step does not stop the rest.
      if (customRollbackTasks == null)
        DoRollback(args);
      else
      {
        for (int i = 0; i < customRollbackTasks.Count; i++)
        {
          try
          {
            ISetupTask task = customRollbackTasks[i];
            if (task.ShouldExecute(args))
              task.Execute(args);
          }
          catch { }
        }
      }
    }

    protected virtual void DoRollback(ISetupTaskArgs args)
    {
    }

    public abstract bool Execute(ISetupTaskArgs args);

    public virtual bool ShouldExecute(ISetupTaskArgs args)
    {
      return CheckConditions(args.Variables);
    }

    public virtual IEnumerable<FileDescription> EnumerateFiles(ISetupTaskArgs args)
    {
      yield break;
    }

    public virtual string GetDescription(ISetupTaskArgs args)
    {
      return null;
    }

    public virtual string GetRollbackDescription(ISetupTaskArgs args)
    {
      return GetDescription(args);
    }

    /// <summary>
    /// Each task counts as one unit of weight unless a subclass overrides this.
    /// </summary>
    public virtual long Weight => 1;
  }
}
