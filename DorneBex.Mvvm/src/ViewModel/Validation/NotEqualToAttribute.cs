/*
 * Passes validation when the ordering result from BaseComparisonAttribute is nonzero: -1 and 1
 * pass, while 0 fails.
 */
using System;

namespace DorneBex.Mvvm.ViewModel.Validation;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
public class NotEqualToAttribute : BaseComparisonAttribute
{
  public NotEqualToAttribute(object comparand) : base(comparand) { }

  protected override bool Compare(int order) => order != 0;
}
