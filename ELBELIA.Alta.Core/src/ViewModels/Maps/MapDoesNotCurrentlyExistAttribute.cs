/*
 * Checks a proposed map name and rejects it when a map file with that name already exists under
 * the maps folder. Values that are not strings pass, and failures while building or probing paths
 * become validation errors rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using ELBELIA.Alta.Properties;
using DorneBex.Core.IO;
using DorneBex.Mvvm.ViewModel.Validation;

namespace ELBELIA.Alta.ViewModels.Maps
{
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, AllowMultiple = false)]
    public sealed class MapDoesNotCurrentlyExistAttribute : BaseValidationAttribute
    {
        protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
        {
            // Null and values that are not strings are treated as valid.
            if (!(value is string mapName))
                return ValidationResult.Success;

            var paths = MirusPaths.Current;
            if (paths == null)
                return new ValidationResult("Failed to obtain instance of MirusPaths");

            try
            {
                // The name is trimmed, so "Trial " is checked as Trial.hmf.
                var name = mapName.Trim();

                var mapsPath = paths.GetSpecialPath(MirusPaths.SpecialPath.Maps);
                // Two layouts are checked, the file directly in the maps folder and the file
                // inside a subfolder of the same name, for example Maps/Trial.hmf and
                // Maps/Trial/Trial.hmf.
                var mapFiles = new List<string>
                {
                    (string)mapsPath.CombineWithFilePath(name + ".hmf"),
                    (string)mapsPath.Combine(name).CombineWithFilePath(name + ".hmf")
                };

                if (mapFiles.Any(File.Exists))
                    return new ValidationResult(Resource.NewMapViewModel_this_A_map_with_this_name_already_exists);
            }
            catch (Exception)
            {
                // Any exception from combining the paths or probing the files is reported as an
                // invalid name.
                return new ValidationResult(Resource.NewMapViewModel_this_Map_name_not_valid);
            }
            return ValidationResult.Success;
        }
    }
}
