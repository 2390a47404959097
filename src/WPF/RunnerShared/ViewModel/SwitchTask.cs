/*
 * A checkbox defined by a "pre" or "post" settings element. Visibility and enabled state
 * re-evaluate their conditions against the core on every read. The checked condition is evaluated
 * only by Update, which runs when the switch's stage is reached. Each check change writes the
 * box's state into the "var" variable.
 */
using System.Windows;
using System.Xml;
using VallaVio.Targets.Shared;
using VallaVio.Targets.Shared.Interfaces;
using VallaVio.Targets.Shared.Templates;

namespace VallaVio.WPF.RunnerShared.ViewModel
{
  sealed class SwitchTask: SwitchBase
  {
    readonly string visibleCondition;
    readonly string enabledCondition;
    readonly string checkedCondition;

    readonly string variable;
    readonly string uid;

    bool isChecked;

    public SwitchTask(ICore core, XmlElement el): base(core)
    {
      visibleCondition = SetupHelpers.GetAttributeOptional(el, "visible");
      enabledCondition = SetupHelpers.GetAttributeOptional(el, "enabled");
      checkedCondition = SetupHelpers.GetAttributeOptional(el, "checked");

      variable = SetupHelpers.GetAttributeRequired(el, "var");
      // The uid only forms the text id, for example "Wpf.<uid>.Text".
      uid = SetupHelpers.GetAttributeRequired(el, "_uid");
    }

    public override void Update()
    {
      IsChecked = ConditionalEntity.EvaluateCondition(core, checkedCondition);
    }

    public override Visibility Visibility
    {
      get
      {
        return ConditionalEntity.EvaluateCondition(core, visibleCondition) ? Visibility.Visible : Visibility.Collapsed;
      }
    }

    public override bool IsEnabled => ConditionalEntity.EvaluateCondition(core, enabledCondition);

    public override bool IsChecked
    {
      get => isChecked;
      set
      {
        isChecked = value;
        // bool.ToString writes "True" or "False", which bool.Parse accepts when a value is read
        // back.
        core.SetVariable(variable, value.ToString());
      }
    }

    public string Text => core.Strings.GetString("Wpf." + uid + ".Text");
  }
}
