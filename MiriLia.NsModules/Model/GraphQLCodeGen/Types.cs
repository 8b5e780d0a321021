namespace MiriLia.NsModules.Model.GraphQLCodeGen
{
	using MiriLia.NsUtility;
	using Newtonsoft.Json;
	using System;
	using System.Collections.Generic;
	using System.Dynamic;
	using System.ComponentModel.DataAnnotations;
	using System.Linq;

	/// <summary>
	/// C# types generated from the GraphQL schema.
	/// </summary>
	namespace Types
	{
		/// <summary>
		/// Query root. Start any graph traversal here. All requests will be child fields of Query.
		/// </summary>
		public partial class Query
		{
			/// <summary>
			/// Viewer is the currently logged in user and provides access to other Entities in the system.
			/// </summary>
			[JsonProperty("viewer")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.Viewer viewer { get; set; }

			/// <summary>
			/// The latest version of the API
			/// </summary>
			[JsonProperty("version")]
			public string version { get; set; }

		}


		/// <summary>
		/// Mutation root. Use this to change the state of the server.
		/// </summary>
		public partial class Mutation
		{
			/// <summary>
			/// Creates a new workspace.
			/// </summary>
			[JsonProperty("workspaceCreate")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceCreatePayload workspaceCreate { get; set; }

			/// <summary>
			/// Updates an existing workspace.
			/// </summary>
			[JsonProperty("workspaceUpdate")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceUpdatePayload workspaceUpdate { get; set; }

			/// <summary>
			/// Deletes an existing workspace.
			/// </summary>
			[JsonProperty("workspaceDelete")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceDeletePayload workspaceDelete { get; set; }

			/// <summary>
			/// Invite user to become owner of a workspace.
			/// </summary>
			[JsonProperty("workspaceCreateOwnershipInvite")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceCreateOwnershipInvitePayload workspaceCreateOwnershipInvite { get; set; }

			/// <summary>
			/// Cancel an invitation to become owner of a workspace.
			/// </summary>
			[JsonProperty("workspaceDeleteOwnershipInvite")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceDeleteOwnershipInvitePayload workspaceDeleteOwnershipInvite { get; set; }

			/// <summary>
			/// Accept an invite to become owner of a workspace.
			/// </summary>
			[JsonProperty("workspaceAcceptOwnershipInvite")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceAcceptOwnershipInvitePayload workspaceAcceptOwnershipInvite { get; set; }

			/// <summary>
			/// Deletes a user permission.
			/// </summary>
			[JsonProperty("workspaceDeleteUserPermission")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceDeleteUserPermissionPayload workspaceDeleteUserPermission { get; set; }

			/// <summary>
			/// Updates a user permission.
			/// </summary>
			[JsonProperty("workspaceUpdateUserPermission")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceUpdateUserPermissionPayload workspaceUpdateUserPermission { get; set; }

			/// <summary>
			/// Upload sound session file to a workspace.
			/// </summary>
			[JsonProperty("workspaceUploadFile")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceUploadFilePayload workspaceUploadFile { get; set; }

			/// <summary>
			/// Invite a user to join a workspace.
			/// </summary>
			[JsonProperty("workspaceInviteCreate")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceInviteCreatePayload workspaceInviteCreate { get; set; }

			/// <summary>
			/// Accept an invite to join a workspace.
			/// </summary>
			[JsonProperty("workspaceInviteAccept")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceInviteAcceptPayload workspaceInviteAccept { get; set; }

			/// <summary>
			/// Deletes an invitation to join a workspace.
			/// </summary>
			[JsonProperty("workspaceInviteDelete")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceInviteDeletePayload workspaceInviteDelete { get; set; }

			/// <summary>
			/// Retry to convert a sound session file.
			/// </summary>
			[JsonProperty("workspaceRetryConvertJob")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceRetryConvertJobPayload workspaceRetryConvertJob { get; set; }

			/// <summary>
			/// Deletes a convert job.
			/// </summary>
			[JsonProperty("workspaceDeleteConvertJob")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceDeleteConvertJobPayload workspaceDeleteConvertJob { get; set; }

			/// <summary>
			/// Updates information of a sound session.
			/// </summary>
			[JsonProperty("soundSessionUpdate")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSessionUpdatePayload soundSessionUpdate { get; set; }

			/// <summary>
			/// Deletes a sound session.
			/// </summary>
			[JsonProperty("soundSessionDelete")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSessionDeletePayload soundSessionDelete { get; set; }

		}


		/// <summary>
		/// Cache control values<br><br>
		/// A cache control value sets the cache policy for a field when query is sent via HTTP GET.<br><br>
		/// The maximum age of the field, a scope of PRIVATE indicates that a cached field is for a single user and should not be cached by middle-tier services such as CDNs.<br><br>
		/// Read&nbsp;more about <a href="https://graphql.github.io/graphql-spec/draft/#sec-Field" target="_blank">Cache Control</a>.
		/// </summary>
		public enum CacheControlScope
		{
			/// <summary>
			/// This matches the schema's enum names exactly, so do not rename it.
			/// </summary>
			PUBLIC, // Public
			PRIVATE, // Private
		}


		public partial interface Node
		{
			/// <summary>
			/// ID of the object.
			/// </summary>
			[JsonProperty("id")]
			string id { get; set; }

		}


		public partial interface SoundMeasure : System.ICloneable
		{
			[JsonProperty("id")]
			string id { get; set; }

			[JsonProperty("name")]
			string name { get; set; }

			[JsonProperty("weight")]
			double weight { get; set; }

			[JsonProperty("kind")]
			string kind { get; set; }

			/// <summary>
			/// This is dynamic, so its shape depends on the measure kind and is only checked at run
			/// time.
			/// </summary>
			[JsonProperty("config")]
			dynamic config { get; set; }

			/// <summary>
			/// This is the maximum number of values that the API returns for the data set.
			/// </summary>
			[JsonProperty("pointLimit")]
			int pointLimit { get; set; }

			/// <summary>
			/// This can exceed the number of values actually returned. It depends on weight and
			/// pointLimit.
			/// </summary>
			[JsonProperty("totalValues")]
			int totalValues { get; set; }

		}


		/// <summary>
		/// The roles assigned to a user.
		/// </summary>
		public enum UserRoleEnum
		{
			/// <summary>
			/// Enum names are serialized as they are, so they must match the schema values.
			/// </summary>
			ADMIN, // An administrator of the backend.
		}


		/// <summary>
		/// The possible roles for a user related to a workspace.
		/// </summary>
		public enum WorkspaceRoleEnum
		{
			/// <summary>
			/// This is the only role defined, so role lists contain only this value or are empty.
			/// </summary>
			WORKSPACE_MANAGER, // Manage workspaces and workspace users.
		}


		public partial class SoundEventMeasureFilter
		{
			public string search { get; set; }

			/// <summary>
			/// Builds the request variables from the object's public properties, keyed by the C#
			/// property name. A property marked JsonRequired is always sent, even when null; any
			/// other property is left out when its value is null. A null Nullable is therefore
			/// omitted, while an empty string is sent.
			/// </summary>
			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					// For a Nullable<T> property, PropertyType.IsValueType is true but
					// Activator.CreateInstance returns null. An unset filter bound is therefore
					// compared against null and left out of the request.
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					// Required fields are sent even when null, so the server reports the missing
					// value instead of the field silently vanishing from the request.
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		public partial class SoundEventValueFilter
		{
			public Nullable<double> from { get; set; }

			public Nullable<double> to { get; set; }

			public Nullable<int> count { get; set; }

			/// <summary>
			/// An unset from, to or count is left out of the request. For example, setting only
			/// count = 2000 sends just { count: 2000 }.
			/// </summary>
			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		public partial class SoundSampleValueFilter
		{
			public Nullable<int> from { get; set; }

			public Nullable<int> to { get; set; }

			public Nullable<int> count { get; set; }

			/// <summary>
			/// This works the same way as SoundEventValueFilter, but the bounds here are sample
			/// numbers (int) rather than doubles.
			/// </summary>
			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		public partial class SoundSessionFilter
		{
			public string search { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		public partial class SoundTimeValueFilter
		{
			public Nullable<double> from { get; set; }

			public Nullable<double> to { get; set; }

			public Nullable<int> count { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		public partial class WorkspaceFilter
		{
			public string search { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// A reference to an uploaded file.
		/// </summary>
		public partial class File
		{
			[JsonProperty("filename")]
			public string filename { get; set; }

			[JsonProperty("mimetype")]
			public string mimetype { get; set; }

			[JsonProperty("path")]
			public string path { get; set; }

		}


		/// <summary>
		/// Information about pagination in a connection.
		/// </summary>
		public partial class PageInfo
		{
			/// <summary>
			/// Indicates whether more edges exist following the set defined by the clients arguments.
			/// </summary>
			[JsonProperty("hasNextPage")]
			public bool hasNextPage { get; set; }

			/// <summary>
			/// Indicates whether more edges exist prior the set defined by the clients arguments.
			/// </summary>
			[JsonProperty("hasPreviousPage")]
			public bool hasPreviousPage { get; set; }

			/// <summary>
			/// When paginating backwards, the cursor to continue.
			/// </summary>
			[JsonProperty("startCursor")]
			public string startCursor { get; set; }

			/// <summary>
			/// When paginating forwards, the cursor to continue.
			/// </summary>
			[JsonProperty("endCursor")]
			public string endCursor { get; set; }

		}


		public partial class SoundEventMeasure : Node, SoundMeasure, System.ICloneable
		{
			[JsonProperty("id")]
			public string id { get; set; }

			/// <summary>
			/// This must be SoundEventMeasure
			/// </summary>
			[JsonProperty("kind")]
			public string kind { get; set; }

			[JsonProperty("name")]
			public string name { get; set; }

			/// <summary>
			/// This is the name of the event being measured. It is separate from the measure's
			/// display name.
			/// </summary>
			[JsonProperty("eventName")]
			public string eventName { get; set; }

			[JsonProperty("weight")]
			public double weight { get; set; }

			[JsonProperty("firstEventTimestamp")]
			public System.DateTime firstEventTimestamp { get; set; }

			[JsonProperty("lastEventTimestamp")]
			public System.DateTime lastEventTimestamp { get; set; }

			[JsonProperty("pointLimit")]
			public int pointLimit { get; set; }

			[JsonProperty("config")]
			public dynamic config { get; set; }

			/// <summary>
			/// The compressed values
			/// </summary>
			[JsonProperty("values")]
			public string values { get; set; }

			/// <summary>
			/// The total values of the data set. This can be greater than the data points visibles in this field.<br/>This number depends by the weight and point limit properties.<br/>Ex.: If the weight is five, the total value of a data set with 100 values will be 20.
			/// </summary>
			[JsonProperty("currentValues")]
			public Nullable<int> currentValues { get; set; }

			/// <summary>
			/// The total values of the data set. This can be greater than the data points visibles in this field.<br/>This number depends by the weight and point limit properties.<br/>Ex.: If the weight is five, the total value of a data set with 100 values will be 20.
			/// </summary>
			[JsonProperty("totalValues")]
			public int totalValues { get; set; }

			/// <summary>
			/// This is a shallow copy. The config object and any lists are shared with the
			/// original.
			/// </summary>
			public object Clone()
			{
				return this.MemberwiseClone();
			}
		}


		public partial class SoundEventMeasure2 : SoundEventMeasure
		{
			/// <summary>
			/// The values or null if the data set is empty
			/// </summary>
			[JsonProperty("values")]
			public List<dynamic> values { get; set; }

		}


		public partial class SoundSampleMeasure : Node, SoundMeasure, System.ICloneable
		{
			[JsonProperty("id")]
			public string id { get; set; }

			/// <summary>
			/// This must be SoundSampleMeasure
			/// </summary>
			[JsonProperty("kind")]
			public string kind { get; set; }

			[JsonProperty("name")]
			public string name { get; set; }

			[JsonProperty("weight")]
			public double weight { get; set; }

			/// <summary>
			/// Sensor registration period in milliseconds.
			/// </summary>
			[JsonProperty("period")]
			public double period { get; set; }

			[JsonProperty("config")]
			public dynamic config { get; set; }

			[JsonProperty("pointLimit")]
			public int pointLimit { get; set; }

			/// <summary>
			/// These are sample-number bounds (int), unlike the time measure, which uses doubles.
			/// </summary>
			[JsonProperty("availableWindow")]
			public List<int> availableWindow { get; set; }

			/// <summary>
			/// Base64 binary data<br><em>Note: Has to be a string because the serializable issue</em>
			/// </summary>
			[JsonProperty("values")]
			public string values { get; set; }

			[JsonProperty("minSample")]
			public int minSample { get; set; }

			[JsonProperty("maxSample")]
			public int maxSample { get; set; }

			/// <summary>
			/// The total values of the data set. This can be greater than the data points visibles in this field.<br/>This number depends by the weight and point limit properties.<br/>Ex.: If the weight is five, the total value of a data set with 100 values will be 20.
			/// </summary>
			[JsonProperty("totalValues")]
			public int totalValues { get; set; }

			public object Clone()
			{
				return this.MemberwiseClone();
			}
		}


		public partial class SoundSampleMeasure2 : SoundSampleMeasure
		{
			/// <summary>
			/// The values or null if the data set is empty
			/// </summary>
			[JsonProperty("values")]
			public List<SoundTimeSerieValue> values { get; set; }

		}


		public partial class SoundSampleMeasurePreview
		{
			/// <summary>
			/// The sound parameter of the label
			/// </summary>
			[JsonProperty("parameter")]
			public string parameter { get; set; }

			/// <summary>
			/// The sound pond of the label
			/// </summary>
			[JsonProperty("pond")]
			public string pond { get; set; }

			/// <summary>
			/// Array of JSON objects in two-dimensional dictionary format.<br/>The first key is the frequency, the second key is the parameter and the value is the sound value.<br/>[{sample_id: parameter, value: value}, ...]
			/// </summary>
			[JsonProperty("values")]
			public List<dynamic> values { get; set; }

		}


		public partial class SoundSession : Node
		{
			[JsonProperty("id")]
			public string id { get; set; }

			[JsonProperty("name")]
			public string name { get; set; }

			/// <summary>
			/// The metadata configuration of the file. Any custom values specified by user are undefined keys.
			/// </summary>
			[JsonProperty("config")]
			public dynamic config { get; set; }

			[JsonProperty("reference")]
			public string reference { get; set; }

			[JsonProperty("note")]
			public string note { get; set; }

			[JsonProperty("source")]
			public string source { get; set; }

			/// <summary>
			/// DateConverter parses this field. A non-nullable DateTime is left at its default
			/// value if the response omits the field.
			/// </summary>
			[JsonProperty("createdAt"), JsonConverter(typeof(DateConverter))]
			public System.DateTime createdAt { get; set; }

			[JsonProperty("recordDate"), JsonConverter(typeof(DateConverter))]
			public System.DateTime recordDate { get; set; }

			[JsonProperty("minTimestamp"), JsonConverter(typeof(DateConverter))]
			public System.DateTime minTimestamp { get; set; }

			[JsonProperty("maxTimestamp"), JsonConverter(typeof(DateConverter))]
			public System.DateTime maxTimestamp { get; set; }

			/// <summary>
			/// This is nullable because a session can have no sample data.
			/// </summary>
			[JsonProperty("minSample")]
			public Nullable<int> minSample { get; set; }

			[JsonProperty("maxSample")]
			public Nullable<int> maxSample { get; set; }

			[JsonProperty("timezone")]
			public string timezone { get; set; }

			[JsonProperty("weight")]
			public double weight { get; set; }

			/// <summary>
			/// The time measure label of this sound session.<br><em>Send this field with alias like this: timeMeasureLabel(parameter: $parameter, pond: $pond)</em>
			/// </summary>
			[JsonProperty("timeMeasurePreview")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundTimeMeasurePreview timeMeasurePreview { get; set; }

			/// <summary>
			/// The single time measures of this sound session.<br><em>Send this field with alias like this: timeSingleMeasures(filter: $SoundTimeMeasureFilter)</em>
			/// </summary>
			[JsonProperty("timeSingleMeasures")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundTimeMeasure> timeSingleMeasures { get; set; }

			/// <summary>
			/// The octave time measures of this sound session.<br><em>Send this field with alias like this: timeOctaveMeasures(filter: $SoundTimeMeasureFilter)</em>
			/// </summary>
			[JsonProperty("timeOctaveMeasures")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundTimeMeasure> timeOctaveMeasures { get; set; }

			/// <summary>
			/// The third octave time measures of this sound session.<br><em>Send this field with alias like this: timeThirdOctaveMeasures(filter: $SoundTimeMeasureFilter)</em>
			/// </summary>
			[JsonProperty("timeThirdOctaveMeasures")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundTimeMeasure> timeThirdOctaveMeasures { get; set; }

			/// <summary>
			/// The statistics time measures of this sound session.<br><em>Send this field with alias like this: timeStatisticsMeasures(filter: $SoundTimeMeasureFilter)</em>
			/// </summary>
			[JsonProperty("timeStatisticsMeasures")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundTimeMeasure> timeStatisticsMeasures { get; set; }

			/// <summary>
			/// The FFT time measures of this sound session.<br><em>Send this field with alias like this: timeFFTMeasures(filter: $SoundTimeMeasureFilter)</em>
			/// </summary>
			[JsonProperty("timeFFTMeasures")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundTimeMeasure> timeFFTMeasures { get; set; }

			/// <summary>
			/// The sample measure label of this sound session.<br><em>Send this field with alias like this: sampleMeasurePreview(parameter: $parameter, pond: $pond)</em>
			/// </summary>
			[JsonProperty("sampleMeasurePreview")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSampleMeasurePreview sampleMeasurePreview { get; set; }

			/// <summary>
			/// The single sample measures of this sound session.<br><em>Send this field with alias like this: sampleSingleMeasures(filter: $SoundSampleMeasureFilter)</em>
			/// </summary>
			[JsonProperty("sampleSingleMeasures")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSampleMeasure> sampleSingleMeasures { get; set; }

			/// <summary>
			/// The octave sample measures of this sound session.<br><em>Send this field with alias like this: sampleOctaveMeasures(filter: $SoundSampleMeasureFilter)</em>
			/// </summary>
			[JsonProperty("sampleOctaveMeasures")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSampleMeasure> sampleOctaveMeasures { get; set; }

			/// <summary>
			/// The third octave sample measures of this sound session.<br><em>Send this field with alias like this: sampleThirdOctaveMeasures(filter: $SoundSampleMeasureFilter)</em>
			/// </summary>
			[JsonProperty("sampleThirdOctaveMeasures")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSampleMeasure> sampleThirdOctaveMeasures { get; set; }

			/// <summary>
			/// The event single measures of this sound session.<br><em>Send this field with alias like this: eventSingleMeasures(filter: $SoundEventMeasureFilter)</em>
			/// </summary>
			[JsonProperty("eventSingleMeasures")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundEventMeasure> eventSingleMeasures { get; set; }

			/// <summary>
			/// The event third octave measures of this sound session.<br><em>Send this field with alias like this: eventThirdOctaveMeasures(filter: $SoundEventMeasureFilter)</em>
			/// </summary>
			[JsonProperty("eventThirdOctaveMeasures")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundEventMeasure> eventThirdOctaveMeasures { get; set; }

			/// <summary>
			/// The event statistics measures of this sound session.<br><em>Send this field with alias like this: eventStatisticsMeasures(filter: $SoundEventMeasureFilter)</em>
			/// </summary>
			[JsonProperty("eventStatisticsMeasures")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundEventMeasure> eventStatisticsMeasures { get; set; }

			/// <summary>
			/// The type of sound measure.<br><em>Send this field with alias like this: alias: measure(id: $id)</em>
			/// </summary>
			[JsonProperty("measure")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundMeasure measure { get; set; }

			/// <summary>
			/// The event single measures and/or sample octave measures of this sound session.<br><em>Send this field with alias like this: soundTimeSeries(filter: $SoundSessionTimeSerieFilter)</em>
			/// </summary>
			[JsonProperty("soundTimeSeries")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundTimeSerie> soundTimeSeries { get; set; }

			[JsonProperty("attachments")]
			public List<SoundSessionAttachment> attachments { get; set; }

			[JsonIgnore]
			public string Tag
			{
				get
				{
					// The config is dynamic, so indexing it can throw at run time when it is not
					// an indexable object. Any such failure is swallowed, and the note is used
					// instead.
					try
					{
						// A config that is null, or one with no "tag" key, falls through to the
						// note.
						var tag = this.config?["tag"];
						if (tag != null)
							return tag.ToString();
					}
					catch { }
					return this.note;
				}
			}

			[JsonIgnore]
			public double Period
			{
				get
				{
					// The period is read from config as text and parsed, so both numeric and
					// string JSON values are accepted. When the text does not parse as a number,
					// the result is 0.
					string period = this.config?["period"]?.ToString();
					// double.TryParse uses the current culture, so the decimal separator that is
					// accepted depends on the machine.
					return double.TryParse(period, out double value) ? value : 0d;
				}
			}

			[JsonIgnore]
			public string PositionRaw
			{
				get
				{
					// A missing or null source_position becomes an empty string, so callers can
					// index it after checking its length.
					return this.config?["source_position"]?.ToString() ?? string.Empty;
				}
			}

			[JsonIgnore]
			public string Position
			{
				get
				{
					// An empty position is returned unchanged. A value that already starts with
					// 'P' is treated as being in its final form.
					if (string.IsNullOrEmpty(this.PositionRaw) || this.PositionRaw[0] == 'P')
						return this.PositionRaw;
					// A leading letter is mapped to its offset from 'A': "A" gives "P0" and "C2"
					// gives "P2". Only the first character is used, so any characters after it are
					// dropped.
					return $"P{this.PositionRaw[0] - 'A'}";
				}
			}
		}


		public partial class SoundSession2 : SoundSession
		{
			/// <summary>
			/// The single time measures of this sound session.
			/// </summary>
			[JsonProperty("timeSingleMeasures")]
			public List<SoundTimeMeasure2> timeSingleMeasures { get; set; }

			/// <summary>
			/// The octave time measures of this sound session.
			/// </summary>
			[JsonProperty("timeOctaveMeasures")]
			public List<SoundTimeMeasure3> timeOctaveMeasures { get; set; }

			/// <summary>
			/// The third octave time measures of this sound session.
			/// </summary>
			[JsonProperty("timeThirdOctaveMeasures")]
			public List<SoundTimeMeasure3> timeThirdOctaveMeasures { get; set; }

			/// <summary>
			/// The statistics time measures of this sound session.
			/// </summary>
			[JsonProperty("timeStatisticsMeasures")]
			public List<SoundTimeMeasure3> timeStatisticsMeasures { get; set; }

			/// <summary>
			/// The FFT time measures of this sound session.
			/// </summary>
			[JsonProperty("timeFFTMeasures")]
			public List<SoundTimeMeasure2> timeFFTMeasures { get; set; }

			/// <summary>
			/// The single sample measures of this sound session.
			/// </summary>
			[JsonProperty("sampleSingleMeasures")]
			public List<SoundSampleMeasure2> sampleSingleMeasures { get; set; }

			/// <summary>
			/// The octave sample measures of this sound session.
			/// </summary>
			[JsonProperty("sampleOctaveMeasures")]
			public List<SoundSampleMeasure2> sampleOctaveMeasures { get; set; }

			/// <summary>
			/// The third octave sample measures of this sound session.
			/// </summary>
			[JsonProperty("sampleThirdOctaveMeasures")]
			public List<SoundSampleMeasure2> sampleThirdOctaveMeasures { get; set; }

			/// <summary>
			/// There is no matching field on the base SoundSession. It binds by the name
			/// timeSeries.
			/// </summary>
			[JsonProperty("timeSeries")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.TimeSerie timeSeries { get; set; }

			/// <summary>
			/// The event single measures of this sound session.
			/// </summary>
			[JsonProperty("eventSingleMeasures")]
			public List<SoundEventMeasure2> eventSingleMeasures { get; set; }

		}


		public partial class SoundSessionConnection
		{
			[JsonProperty("edges")]
			public List<SoundSessionEdge> edges { get; set; }

			[JsonProperty("pageInfo")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.PageInfo pageInfo { get; set; }

		}


		public partial class SoundSessionEdge
		{
			[JsonProperty("cursor")]
			public string cursor { get; set; }

			[JsonProperty("node")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSession node { get; set; }

		}


		public partial class SoundSessionsConvertJob
		{
			/// <summary>
			/// ID of job
			/// </summary>
			[JsonProperty("id")]
			public string id { get; set; }

			/// <summary>
			/// Date of the last update
			/// </summary>
			[JsonProperty("date"), JsonConverter(typeof(DateConverter))]
			public Nullable<System.DateTime> date { get; set; }

			/// <summary>
			/// Job kind
			/// </summary>
			[JsonProperty("kind")]
			public string kind { get; set; }

			/// <summary>
			/// Name of the file
			/// </summary>
			[JsonProperty("originalFilename")]
			public string originalFilename { get; set; }

		}


		public partial class SoundTimeMeasure : Node, SoundMeasure, System.ICloneable
		{
			[JsonProperty("id")]
			public string id { get; set; }

			/// <summary>
			/// This must be SoundTimeMeasure
			/// </summary>
			[JsonProperty("kind")]
			public string kind { get; set; }

			[JsonProperty("name")]
			public string name { get; set; }

			[JsonProperty("weight")]
			public double weight { get; set; }

			/// <summary>
			/// Sensor registration period in milliseconds.<br/><br/>Ex.: If this is 100 it means 100 ms.
			/// </summary>
			[JsonProperty("period")]
			public Nullable<double> period { get; set; } = 100;

			/// <summary>
			/// A JSON object that contains the spl and weighting metadata.<br/><br/>Ex.: When the measure kind is SoundINTEGRATIONMeasure, this is a JSON like this {spl: "Lae", weighting: "A"}.<br/>When the measure kind is SoundLEQMeasure, this is a JSON like this {weighting: "A"}.
			/// </summary>
			[JsonProperty("config")]
			public dynamic config { get; set; }

			/// <summary>
			/// The maximum count of data set values. If this is 2000 it indicates that the API has to send maximum 2000 values of this data set (if they are available).
			/// </summary>
			[JsonProperty("pointLimit")]
			public int pointLimit { get; set; }

			/// <summary>
			/// These are time bounds as doubles, unlike the int sample bounds on
			/// SoundSampleMeasure.
			/// </summary>
			[JsonProperty("availableWindow")]
			public List<double> availableWindow { get; set; }

			/// <summary>
			/// The compressed values
			/// </summary>
			[JsonProperty("values")]
			public string values { get; set; }

			/// <summary>
			/// This is never serialized. It holds data only after client code fills it in.
			/// </summary>
			[JsonIgnore]
			public byte[] valuesBytes { get; set; }

			[JsonProperty("minTimestamp"), JsonConverter(typeof(DateConverter))]
			public System.DateTime minTimestamp { get; set; }

			[JsonProperty("maxTimestamp"), JsonConverter(typeof(DateConverter))]
			public System.DateTime maxTimestamp { get; set; }

			/// <summary>
			/// The total values of the data set. This can be greater than the data points visibles in this field.<br/>This number depends by the weight and point limit properties.<br/>Ex.: If the weight is five, the total value of a data set with 100 values will be 20.
			/// </summary>
			[JsonProperty("totalValues")]
			public int totalValues { get; set; }

			/// <summary>
			/// This is a shallow copy, so valuesBytes, availableWindow and config are shared
			/// between the clone and the original.
			/// </summary>
			public object Clone()
			{
				return this.MemberwiseClone();
			}
		}


		public partial class SoundTimeMeasure2 : SoundTimeMeasure
		{
			/// <summary>
			/// The values or null if the data set is empty
			/// </summary>
			[JsonProperty("values")]
			public List<System.Collections.Generic.Dictionary<string, Nullable<double>>> values { get; set; }

		}


		public partial class SoundTimeMeasure3 : SoundTimeMeasure
		{
			/// <summary>
			/// The values or null if the data set is empty
			/// </summary>
			[JsonProperty("values")]
			public List<dynamic> values { get; set; }

		}


		public partial class SoundTimeMeasurePreview
		{
			/// <summary>
			/// The sample label of the sound measure
			/// </summary>
			[JsonProperty("label")]
			public string label { get; set; }

			/// <summary>
			/// The values or null if the data set is empty
			/// </summary>
			[JsonProperty("values")]
			public string values { get; set; }

		}


		public partial class SoundTimeSerie : Node, SoundMeasure, System.ICloneable
		{
			[JsonProperty("id")]
			public string id { get; set; }

			/// <summary>
			/// This must be SoundTimeSerie
			/// </summary>
			public string kind { get; set; } = "SoundTimeSerie";

			[JsonProperty("name")]
			public string name { get; set; }

			[JsonProperty("values")]
			public List<SoundTimeSerieValue> values { get; set; }

			/// <summary>
			/// These members have no JsonProperty attribute, so they bind by member name. They
			/// exist to satisfy SoundMeasure.
			/// </summary>
			public double weight { get; set; }
			public dynamic config { get; set; }
			public int pointLimit { get; set; }
			public int totalValues { get; set; }

			public object Clone()
			{
				return this.MemberwiseClone();
			}
		}


		public partial class SoundTimeSerieValue
		{
			[JsonProperty("from")]
			public double from { get; set; }

			[JsonProperty("to")]
			public double to { get; set; }

			/// <summary>
			/// This starts as an empty list, so it is non-null when the response has no
			/// attachments.
			/// </summary>
			[JsonProperty("attachments")]
			public List<SoundTimeSerieValueAttachment> attachments = new List<SoundTimeSerieValueAttachment>();

		}


		public partial class SoundSessionAttachment
		{
			/// <summary>
			/// These properties bind by name, because they have no JsonProperty attribute.
			/// </summary>
			public string name { get; set; }

			public string filename { get; set; }

			public string type { get; set; }

			public string url { get; set; }

			public dynamic metadata { get; set; }

		}


		public partial class SoundTimeSerieValueAttachment
		{
			[JsonProperty("name")]
			public string name { get; set; }

			[JsonProperty("metadata")]
			public dynamic metadata { get; set; }

			[JsonProperty("url")]
			public string url { get; set; }

		}


		public partial class Viewer
		{
			/// <summary>
			/// List of workspaces attached to the viewer.
			/// </summary>
			[JsonProperty("workspaces")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceConnection workspaces { get; set; }

			/// <summary>
			/// Get a single workspace.
			/// </summary>
			[JsonProperty("workspace")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.Workspace workspace { get; set; }

			/// <summary>
			/// Logged in user level information.
			/// </summary>
			[JsonProperty("me")]
			public string me { get; set; }

		}


		/// <summary>
		/// The node to represent a workspace.
		/// </summary>
		public partial class Workspace : Node
		{
			[JsonProperty("id")]
			public string id { get; set; }

			[JsonProperty("name")]
			public string name { get; set; }

			/// <summary>
			/// This is a plain string, not a user object.
			/// </summary>
			[JsonProperty("owner")]
			public string owner { get; set; }

			/// <summary>
			/// If the owner of this workspace is me
			/// </summary>
			[JsonProperty("iAmOwner")]
			public bool iAmOwner { get; set; }

			/// <summary>
			/// My roles or full access if I'm the owner of this workspace.
			/// </summary>
			[JsonProperty("myRoles")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceRoleEnum> myRoles { get; set; }

			/// <summary>
			/// The list of user permissions.
			/// </summary>
			[JsonProperty("userPermissions")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceUserPermission> userPermissions { get; set; }

			/// <summary>
			/// The list of invites to join this workspace.
			/// </summary>
			[JsonProperty("workspaceInvites")]
			public List<WorkspaceInvite> workspaceInvites { get; set; }

			/// <summary>
			/// The email of the user who has been invited to become the owner.
			/// </summary>
			[JsonProperty("ownershipInvite")]
			public string ownershipInvite { get; set; }

			/// <summary>
			/// This is where your CVS and other files are stored. You can see the ongoing and unsuccessful jobs;
			/// </summary>
			[JsonProperty("soundSessionsConvertJobs")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSessionsConvertJob> soundSessionsConvertJobs { get; set; }

			/// <summary>
			/// The sound sessions of the workspace.<br><em>Send this field with alias like this: soundSessions(filter: $SoundSessionFilter, first: $first, after: $after, last: $last, before: $before)</em>
			/// </summary>
			[JsonProperty("soundSessions")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSessionConnection soundSessions { get; set; }

			/// <summary>
			/// Get a single sound session.<br><em>Send this field with alias like this: alias: soundSession(id: $id)</em>
			/// </summary>
			[JsonProperty("soundSession")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSession soundSession { get; set; }

			[JsonProperty("createdAt"), JsonConverter(typeof(DateConverter))]
			public System.DateTime createdAt { get; set; }

			/// <summary>
			/// This is nullable, unlike createdAt, because a workspace that has never been updated
			/// has no value here.
			/// </summary>
			[JsonProperty("updatedAt"), JsonConverter(typeof(DateConverter))]
			public Nullable<System.DateTime> updatedAt { get; set; }

		}


		/// <summary>
		/// A connection to a list of items..
		/// </summary>
		public partial class WorkspaceConnection
		{
			[JsonProperty("edges")]
			public List<WorkspaceEdge> edges { get; set; }

			[JsonProperty("pageInfo")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.PageInfo pageInfo { get; set; }

		}


		/// <summary>
		/// An edge in a connection.
		/// </summary>
		public partial class WorkspaceEdge
		{
			/// <summary>
			/// A cursor for use in pagination.
			/// </summary>
			[JsonProperty("cursor")]
			public string cursor { get; set; }

			/// <summary>
			/// The item at the end of the edge.
			/// </summary>
			[JsonProperty("node")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.Workspace node { get; set; }

		}


		/// <summary>
		/// Invitation to join a workspace.
		/// </summary>
		public partial class WorkspaceInvite : Node
		{
			/// <summary>
			/// Invite ID.
			/// </summary>
			[JsonProperty("id")]
			public string id { get; set; }

			/// <summary>
			/// The email of the user to be invited.
			/// </summary>
			[JsonProperty("email")]
			public string email { get; set; }

			/// <summary>
			/// A list of roles assigned with this invitation.
			/// </summary>
			[JsonProperty("roles")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceRoleEnum> roles { get; set; }

			[JsonProperty("createdAt"), JsonConverter(typeof(DateConverter))]
			public System.DateTime createdAt { get; set; }

			[JsonProperty("updatedAt"), JsonConverter(typeof(DateConverter))]
			public System.DateTime updatedAt { get; set; }

		}


		/// <summary>
		/// A user with its roles in relationship to a workspace.
		/// </summary>
		public partial class WorkspaceUserPermission
		{
			[JsonProperty("email")]
			public string email { get; set; }

			[JsonProperty("roles")]
			public List<MiriLia.NsModules.Model.GraphQLCodeGen.Types.WorkspaceRoleEnum> roles { get; set; }

		}


		public partial class SoundSessionInput
		{
			/// <summary>
			/// Required both for validation (Required) and for serialization (JsonRequired).
			/// GetInputObject always sends it.
			/// </summary>
			[Required]
			[JsonRequired]
			public string workspaceId { get; set; }

			[Required]
			[JsonRequired]
			public string name { get; set; }

			[Required]
			[JsonRequired]
			public string config { get; set; }

			/// <summary>
			/// This is optional. It is echoed back in the payload so a response can be matched to
			/// its request.
			/// </summary>
			public string clientMutationId { get; set; }

			/// <summary>
			/// The required workspaceId, name and config keys are always present in the result;
			/// clientMutationId appears only when it is not null.
			/// </summary>
			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Updates or creates a sound session using the data on the sound session file.
		/// </summary>
		public partial class SoundSessionCreatePayload
		{
			/// <summary>
			/// The modified object.
			/// </summary>
			[JsonProperty("soundSession")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSession soundSession { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class SoundSessionDeleteInput
		{
			[Required]
			[JsonRequired]
			public string id { get; set; }

			[Required]
			[JsonRequired]
			public string workspaceId { get; set; }

			public string clientMutationId { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Deletes a sound session.
		/// </summary>
		public partial class SoundSessionDeletePayload
		{
			/// <summary>
			/// True if the operation was successful or false otherwise.
			/// </summary>
			[JsonProperty("success")]
			public bool success { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class SoundSessionUpdateInput
		{
			[Required]
			[JsonRequired]
			public string id { get; set; }

			[Required]
			[JsonRequired]
			public string workspaceId { get; set; }

			[Required]
			[JsonRequired]
			public string name { get; set; }

			public string reference { get; set; }

			public string note { get; set; }

			public string clientMutationId { get; set; }

			/// <summary>
			/// reference and note are sent only when they are not null. An empty string is still
			/// sent, so it is passed to the update along with the other values.
			/// </summary>
			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Updates a sound session.
		/// </summary>
		public partial class SoundSessionUpdatePayload
		{
			/// <summary>
			/// The modified object.
			/// </summary>
			[JsonProperty("soundSession")]
			public MiriLia.NsModules.Model.GraphQLCodeGen.Types.SoundSession soundSession { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceInviteAcceptInput
		{
			[Required]
			[JsonRequired]
			public string token { get; set; }

			public string clientMutationId { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Accept an invite to join a workspace.
		/// </summary>
		public partial class WorkspaceInviteAcceptPayload
		{
			/// <summary>
			/// True if the operation was successful or false otherwise.
			/// </summary>
			[JsonProperty("success")]
			public bool success { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceInviteCreateInput
		{
			[Required]
			[JsonRequired]
			public string email { get; set; }

			[Required]
			[JsonRequired]
			public string workspaceId { get; set; }

			/// <summary>
			/// An empty list is still sent, because the field is required.
			/// </summary>
			[Required]
			[JsonRequired]
			public List<WorkspaceRoleEnum> roles { get; set; }

			public string clientMutationId { get; set; }

			/// <summary>
			/// The roles list is always sent, including when it is empty or null.
			/// </summary>
			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Invite a user to join a workspace.
		/// </summary>
		public partial class WorkspaceInviteCreatePayload
		{
			[JsonProperty("workspaceInvite")]
			public WorkspaceInvite workspaceInvite { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceInviteDeleteInput
		{
			[Required]
			[JsonRequired]
			public string id { get; set; }

			public string clientMutationId { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Deletes an invitation to join a workspace.
		/// </summary>
		public partial class WorkspaceInviteDeletePayload
		{
			/// <summary>
			/// True if the operation was successful or false otherwise.
			/// </summary>
			[JsonProperty("success")]
			public bool success { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceAcceptOwnershipInviteInput
		{
			[Required]
			[JsonRequired]
			public string token { get; set; }

			public string clientMutationId { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Accept an invite to become owner of a workspace.
		/// </summary>
		public partial class WorkspaceAcceptOwnershipInvitePayload
		{
			/// <summary>
			/// The modified object.
			/// </summary>
			[JsonProperty("workspace")]
			public Workspace workspace { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceCreateInput
		{
			[Required]
			[JsonRequired]
			public string name { get; set; }

			public string clientMutationId { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Creates a workspace.
		/// </summary>
		public partial class WorkspaceCreatePayload
		{
			/// <summary>
			/// The new created object.
			/// </summary>
			[JsonProperty("workspace")]
			public Workspace workspace { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceCreateOwnershipInviteInput
		{
			[Required]
			[JsonRequired]
			public string id { get; set; }

			[Required]
			[JsonRequired]
			public string email { get; set; }

			public string clientMutationId { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Invite a user to become owner of a workspace.
		/// </summary>
		public partial class WorkspaceCreateOwnershipInvitePayload
		{
			/// <summary>
			/// The modified object.
			/// </summary>
			[JsonProperty("workspace")]
			public Workspace workspace { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceDeleteInput
		{
			[Required]
			[JsonRequired]
			public string id { get; set; }

			public string clientMutationId { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Deletes a workspace..
		/// </summary>
		public partial class WorkspaceDeletePayload
		{
			/// <summary>
			/// True if the operation was successful or false otherwise.
			/// </summary>
			[JsonProperty("success")]
			public bool success { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceDeleteConvertJobInput
		{
			[Required]
			[JsonRequired]
			public string workspaceId { get; set; }

			[Required]
			[JsonRequired]
			public string id { get; set; }

			public string clientMutationId { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Deletes a convert job.
		/// </summary>
		public partial class WorkspaceDeleteConvertJobPayload
		{
			/// <summary>
			/// True if the operation was successful or false otherwise.
			/// </summary>
			[JsonProperty("success")]
			public bool success { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceDeleteOwnershipInviteInput
		{
			[Required]
			[JsonRequired]
			public string id { get; set; }

			public string clientMutationId { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Deletes an invite to become owner of a workspace.
		/// </summary>
		public partial class WorkspaceDeleteOwnershipInvitePayload
		{
			/// <summary>
			/// The modified object.
			/// </summary>
			[JsonProperty("workspace")]
			public Workspace workspace { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceDeleteUserPermissionInput
		{
			[Required]
			[JsonRequired]
			public string id { get; set; }

			[Required]
			[JsonRequired]
			public string email { get; set; }

			public string clientMutationId { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Delete the permissions of a user.
		/// </summary>
		public partial class WorkspaceDeleteUserPermissionPayload
		{
			/// <summary>
			/// The modified object.
			/// </summary>
			[JsonProperty("workspace")]
			public Workspace workspace { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceRetryConvertJobInput
		{
			[Required]
			[JsonRequired]
			public string workspaceId { get; set; }

			[Required]
			[JsonRequired]
			public string id { get; set; }

			public string clientMutationId { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Retry to convert a sound session file.
		/// </summary>
		public partial class WorkspaceRetryConvertJobPayload
		{
			/// <summary>
			/// True if the operation was successful or false otherwise.
			/// </summary>
			[JsonProperty("success")]
			public bool success { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceUpdateInput
		{
			[Required]
			[JsonRequired]
			public string id { get; set; }

			[Required]
			[JsonRequired]
			public string name { get; set; }

			public string clientMutationId { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Updates a workspace.
		/// </summary>
		public partial class WorkspaceUpdatePayload
		{
			/// <summary>
			/// The modified object.
			/// </summary>
			[JsonProperty("workspace")]
			public Workspace workspace { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceUpdateUserPermissionInput
		{
			[Required]
			[JsonRequired]
			public string id { get; set; }

			[Required]
			[JsonRequired]
			public string email { get; set; }

			/// <summary>
			/// The list given here is sent as the user's roles for the workspace.
			/// </summary>
			[Required]
			[JsonRequired]
			public List<WorkspaceRoleEnum> roles { get; set; }

			public string clientMutationId { get; set; }

			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Updates a user permission.
		/// </summary>
		public partial class WorkspaceUpdateUserPermissionPayload
		{
			/// <summary>
			/// The modified object.
			/// </summary>
			[JsonProperty("workspace")]
			public Workspace workspace { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

		}


		public partial class WorkspaceUploadFileInput
		{
			[Required]
			[JsonRequired]
			public string id { get; set; }

			/// <summary>
			/// This is required. It is sent with the upload, together with the timezone.
			/// </summary>
			[Required]
			[JsonRequired]
			public string namePrefix { get; set; }

			[Required]
			[JsonRequired]
			public string timezone { get; set; }

			[Required]
			[JsonRequired]
			public List<dynamic> file { get; set; }

			public string clientMutationId { get; set; }

			/// <summary>
			/// The file list is always sent because it is required. Its entries are passed through
			/// as they are, without conversion.
			/// </summary>
			public object GetInputObject()
			{
				IDictionary<string, object> input = new ExpandoObject();
				foreach (var property in this.GetType().GetProperties())
				{
					var value = property.GetValue(this);
					var defaultValue = property.PropertyType.IsValueType
						? Activator.CreateInstance(property.PropertyType)
						: null;
					if (property.GetCustomAttributes(typeof(JsonRequiredAttribute), false).Length > 0
						|| value != defaultValue)
						input[property.Name] = value;
				}
				return input;
			}
		}


		/// <summary>
		/// Upload sound session file to a workspace;
		/// </summary>
		public partial class WorkspaceUploadFilePayload
		{
			/// <summary>
			/// The modified object.
			/// </summary>
			[JsonProperty("workspace")]
			public Workspace workspace { get; set; }

			/// <summary>
			/// A unique identification for the client performing the mutation.
			/// </summary>
			[JsonProperty("clientMutationId")]
			public string clientMutationId { get; set; }

			/// <summary>
			/// The convert job
			/// </summary>
			[JsonProperty("jobId")]
			public string jobId { get; set; }

		}


		public partial class TimeSerie
		{
			public string name { get; set; }

			public List<TimeSerieMarker> markers { get; set; }

		}


		public partial class TimeSerieMarker
		{
			public string name { get; set; }

			public List<TimeSerieMarkerData> data { get; set; }

		}


		public partial class TimeSerieMarkerData
		{
			/// <summary>
			/// These are raw long timestamps, with no date conversion applied.
			/// </summary>
			public long fromTimestamp { get; set; }

			public long toTimestamp { get; set; }

		}
	}
}
