/*
 * Passes validation only when the ordering result from BaseComparisonAttribute is zero, so -1 or 1
 * fails.
 */
using System;

namespace DorneBex.Mvvm.ViewModel.Validation;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
public class EqualToAttribute : BaseComparisonAttribute
{
  public EqualToAttribute(object comparand) : base(comparand) { }

  protected override bool Compare(int order) => order == 0;
}
