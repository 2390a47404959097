/*
 * Builds a group of setup tasks from one XML element and decides from its conditions whether the
 * group runs. Only child elements named task become tasks, and each one is created by reflection
 * from its _className attribute.
 */
namespace VallaVio.Targets.Shared.Script {
  using Debug;
  using Interfaces;
  using System;
  using System.Collections.Generic;
  using System.Reflection;
  using System.Xml;
  using Templates;

  internal class SetupMetatask: ConditionalEntity, ISetupMetatask {
      private string description;
      private readonly List<SetupTask> tasks = new List<SetupTask>();
      public SetupMetatask(XmlElement el, ISetupTaskArgs args, ICore core): base(el) {
          // The description comes from the string table under the key Tasks.<_uid>.Desc.
          description = core.Strings.GetString("Tasks." + el.GetAttribute("_uid") + ".Desc");

          foreach (XmlNode child in el.ChildNodes) {
              if (child.NodeType != XmlNodeType.Element || child.Name != "task") continue;

              tasks.Add(CreateTask((XmlElement) child, args));
          }
      }

      internal static SetupTask CreateTask(XmlElement el, ISetupTaskArgs args) {
          string className = el.GetAttribute("_className");
        	Type type = SetupTarget.GetType(className);

        	SetupTarget.Log("Loading task: {0}", className);
        	// The task type needs a constructor taking the element and the shared task args, in
        	// that order.
        	return (SetupTask) Activator.CreateInstance(type, BindingFlags.CreateInstance, null, new object[] { el, args }, null);
        }

      #region Implementation of ISetupMetatask
      public bool ShouldExecute(ISetupTaskArgs args) {
          // Conditions are checked against the variables as they stand at each call. The answer
          // can change once earlier tasks set variables.
          return CheckConditions(args.Variables);
      }
      public string Description {
          get { return description; }
      }
      public IEnumerable<ISetupTask> Tasks {
          get { return tasks; }
      }
      #endregion
  }
}
