/*
 * Passes validation when the ordering result from BaseComparisonAttribute is positive: 1 passes,
 * while 0 and -1 fail.
 */
using System;

namespace DorneBex.Mvvm.ViewModel.Validation;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
public class GreaterThanAttribute : BaseComparisonAttribute
{
  public GreaterThanAttribute(object comparand) : base(comparand) { }

  protected override bool Compare(int order) => order > 0;
}
