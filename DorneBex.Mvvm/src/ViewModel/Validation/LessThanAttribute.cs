/*
 * Passes validation when the ordering result from BaseComparisonAttribute is negative: -1 passes,
 * while 0 and 1 fail.
 */
using System;

namespace DorneBex.Mvvm.ViewModel.Validation;

[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
public class LessThanAttribute : BaseComparisonAttribute
{
  public LessThanAttribute(object comparand) : base(comparand) { }

  protected override bool Compare(int order) => order < 0;
}
