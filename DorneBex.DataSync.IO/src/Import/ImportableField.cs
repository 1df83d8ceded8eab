using System;
using System.Collections.Generic;
using System.Linq;
using DorneBex.Gis;
using DorneBex.DataSync.Model;
using DorneBex.DataSync.Model.MetaData;
using DorneBex.DataSync.Model.TraitValueTypes;
using Newtonsoft.Json;
using DorneBex.DataSync.ConditionalLogic;
using DorneBex.DataSync.Model.Helpers;

namespace DorneBex.DataSync.IO.Import
{
	#region ImportableFieldMetaData

	public record ImportableFieldMetaData : TraitMetaData
	{
		public ImportableFieldMetaData() : base() { }

		private SelectListItem[] _selectListItems;
		[JsonIgnore]
		public SelectListItem[] SelectListItems 
		{
			get => _selectListItems;
			set => this._selectListItems = value; 
		}
	}

	#endregion

	#region ImportableField

	public record ImportableField(string Name, string ReservedName, DataType DataType, int? DataValueType = null, string Description = null)
	{
		#region Properties

		/// <summary>
		/// Gets or sets the Trait on which to base importable field
		/// </summary>
		private Trait _trait;
		private ImportableFieldMetaData _properties;

		/// <summary>
		/// Specifies the type of data the trait can hold.
		/// </summary>
		public DataType DataType { get; init; } = DataType;

		/// <summary>
		/// Value Type Id for storing a numeric form field.
		/// </summary>
		public int? DataValueType { get; init; } = DataValueType;

		/// <summary>
		/// Optional description
		/// </summary>
		public string Description { get; init; } = Description;

		/// <summary>
		/// <br/>
		/// <br/>
		/// <br/><see cref="DataType.String"/> = <c>"Description"</c>
		/// <br/>
		/// </summary>
		public static ImportableField DescriptionField => Current.DescriptionField;

		/// <summary>
		/// <br/>
		/// <br/>
		/// <br/><see cref="DataType.String"/> = <c>"ID"</c>
		/// <br/>
		/// </summary>
		public static ImportableField IdField => Current.IdField;

		/// <summary>
		/// <br/>
		/// <br/>
		/// <br/><see cref="DataType.String"/> = <see cref="ReservedTraits.NameResource"/>
		/// <br/>
		/// </summary>
		public static ImportableField NameField => Current.NameField;
		
		public static ImportableField TimestampField => Current.TimestampField;
		public static ImportableField GeneratedId => Current.GeneratedId;
		public static ImportableField GeneratedName => Current.GeneratedName;

		/// <summary>
		/// Allows settings custom importer properties for the source data(eg; list of select list items)
		/// </summary>
		public ImportableFieldMetaData MetaData
		{
			get => _properties;
			set => _properties = value;
		}
		#endregion

		#region Accessors

		/// <summary>
		/// Used to determine if this importable field maps to a Trait
		/// </summary>
		public bool IsTraitSet => this._trait != null;

		#endregion

		#region Factories

		/// <summary>
		/// Gets an <see cref="ImportableGeometryField"/> appropriate for the provided geometry type.
		/// </summary>
		public static ImportableGeometryField ForGeometry(GeoSpatialValueTypes geometryType) => Current.ForGeometry(geometryType);

		#endregion

		#region Methods

		public static bool MatchesAnyName(string name, params ImportableField[] fields) => fields.Any(f => f.MatchesName(name));

		public bool MatchesName(string name) => string.Equals(Name, name, StringComparison.OrdinalIgnoreCase);

		/// <summary>
		/// Gets or creates a <see cref="Trait"/> object from importable field, which can be used with importables.
		/// </summary>
		public Trait AsTrait() => this._trait ??= CreateTrait();

		/// <summary>
		/// Built on first use and then cached by AsTrait, so MetaData set after that first call is
		/// not carried into the trait.
		/// </summary>
		protected virtual Trait CreateTrait()
			=> new(Name, DataType)
			{
				ValueType = GetValueType(this),
				ReservedName = ReservedName,
				MetaData = MetaData,
				Description = Description
			};
		internal static int? GetValueType(ImportableField field)
		{
			if(field.DataValueType != null)
			{
				return field.DataValueType;
			}
			// Scalar types get Default as value type; geometry, links and unknown types
			// have no default.
			return field.DataType switch
			{
				DataType.String => (int)StringValueTypes.Default,
				DataType.Bool => (int)BoolValueTypes.Default,
				DataType.Number => (int)NumberValueTypes.Default,
				DataType.DateTime => (int)DateTimeValueTypes.Default,
				DataType.GeoSpatial => null,
				DataType.Link => null,
				_ => null,
			};
		}

		/// <summary>
		/// Internal method, called after a data sync compliant (mapped) Trait has been created.<para />
		///
		/// Note: Throws an exception if the trait type does not exactly match in <see cref="DataType"/> and <see cref="DataValueType"/><para />
		///
		/// Note: it assumed that the trait ID was already mapped in the source importable's ID map before calling this internal method.
		/// </summary>
		internal void SetTrait(Trait trait)
		{
			// Only an active trait pins the ID; an inactive one may be replaced by a trait with
			// another ID.
			if(this._trait?.IsActive ?? false)
			{
				// trait ID should have already been mapped in the importable source
				if(trait.Id != this._trait.Id)
				{
					throw new InvalidOperationException("Cannot changed ID of a mapped importable field");
				}
			}

			if(this._trait != null && this._trait.DataType != trait.DataType)
			{
				throw new InvalidOperationException("Data type should not be changed once initialized");
			}

			if(DataType != trait.DataType)
			{
				throw new InvalidOperationException($"Trait used for importable field should match the source data type ({DataType})");
			}

			// A Link field also accepts a single-line-text trait even when its stated value type
			// differs.
			if(this.DataValueType.HasValue && 
				trait.ValueType != this.DataValueType &&
				(DataType != DataType.Link || trait.ValueType != (int)StringValueTypes.Default))
			{
				throw new InvalidOperationException($"The '{Name}' Trait's value type should match the one specified by the importable field ({DataValueType})");
			}

			this._trait = trait;
		}

		#endregion

		/// <summary>
		/// Shared by every reserved-field accessor; replacing it via ResetReservedImportableFields
		/// gives new instances, so fields obtained before a reset are not the same objects as those
		/// after.
		/// </summary>
		private static ReservedImportableFields Current { get; set; } = new ReservedImportableFields();
		private class ReservedImportableFields
		{
			public ImportableGeometryField ForGeometry(GeoSpatialValueTypes geometryType)
			{
				// lookup geometry importable field by type
				if(this._geometryFields.TryGetValue(geometryType, out var field))
				{
					return field;
				}

				// create new geometry importable field for the current geometry type
				var geometryField = new ImportableGeometryField(geometryType.ToString(), $"{geometryType}Geometry", geometryType, string.Empty);

				// Cached per type, so repeated calls return the same field instance until a reset.
				this._geometryFields[geometryType] = geometryField;
				return geometryField;
			}

			private Dictionary<GeoSpatialValueTypes, ImportableGeometryField> _geometryFields = new Dictionary<GeoSpatialValueTypes, ImportableGeometryField>();

			public ImportableField DescriptionField = new ImportableField("Description", "uinta_import_description", DataType.String, Description: string.Empty);
			public ImportableField IdField = new ImportableField("ID", "uinta_import_id", DataType.String, Description: string.Empty);
			public ImportableField NameField = new ImportableField(ReservedTraits.NameResource, "uinta_import_name", DataType.String, Description: string.Empty);
			public ImportableField TimestampField = new ImportableField("Timestamp", "uinta_import_time", DataType.DateTime, Description: string.Empty);
			public ImportableField GeneratedId = new ImportableField("GeneratedId", "Uinta_GeneratedId", DataType.String, Description: string.Empty);
			public ImportableField GeneratedName = new ImportableField("GeneratedName", "Uinta_GeneratedName", DataType.String, Description: string.Empty);
		}

		public static void ResetReservedImportableFields()
		{
			// Drops all cached geometry fields and any trait or metadata set on the reserved
			// fields.
			Current = new();
		}
	}

	#endregion

	#region ImportableGeometry

	public record ImportableGeometryField(string Name, string ReservedName, GeoSpatialValueTypes GeometryType, string Description = null) 
		: ImportableField(Name, ReservedName, DataType.GeoSpatial, DataValueType:(int)GeometryType, Description);

	#endregion

	#region ImportableRelationshipField

	public record ImportableRelationshipField(string Name, string ReservedName, string RelatedFormName, string Description = null, string RelatedRecordTypeId = null) 
		: ImportableField(Name, ReservedName, DataType.Link, Description: Description)
	{
		#region Properties

		public string RelatedFormName { get; init; } = RelatedFormName;

		public string RelatedRecordTypeId { get; init; } = RelatedRecordTypeId;

		#endregion

		#region Accessors

		/// <summary>
		/// Used for modelling a folder as a relationship importable field.
		/// </summary>
		public static ImportableRelationshipField FolderRelationshipField => new("Folder", "@FolderRelationship", HiddenImportableSourceDescriptor.Folder.Id, string.Empty);

		#endregion

		#region Methods

		protected override Trait CreateTrait()
		{
			var trait = base.CreateTrait();
			// The related record type from this field is only applied when the base trait has none
			// set.
			return trait.RelatedRecordTypeId == null ? trait with { RelatedRecordTypeId = RelatedRecordTypeId } : trait;
		}
		#endregion
	}

	#endregion
}
