/*
 * Passes validation when the ordering result from BaseComparisonAttribute is zero or negative: 0
 * and -1 pass, while 1 fails.
 */
using System;

namespace DorneBex.Mvvm.ViewModel.Validation;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
public class LessThanOrEqualToAttribute : BaseComparisonAttribute
{
  public LessThanOrEqualToAttribute(object comparand) : base(comparand) { }

  protected override bool Compare(int order) => order <= 0;
}
