/*
 * Holds a room's partitions and equipment, and reaches measurement positions by walking each
 * partition's Posizioni. Lookups search the partitions in list order. One fixed id marks the
 * outdoor room: the static GetExternalRoom creates it, while FullDisplay and the instance
 * GetExternalRoom recognise it. Parent is excluded from both JSON serializers, so after
 * deserialization ProjectId reads empty and FullDisplay drops the apartment part until Parent is
 * assigned.
 */
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Text.Json.Serialization;
using MiriLia.NsUtility;


namespace MiriLia.NsModules
{
    public class Room : IBuildingElementStringId
    {
        /// <summary>
        /// Each new room gets a fresh GUID string unless Id is overwritten, as the static
        /// GetExternalRoom does.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString();

        [Required]
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public List<BuildingPartition> Partitions { get; set; } = new List<BuildingPartition>();
        public List<BuildingEquipment> Impianti { get; set; } = new List<BuildingEquipment>();

        public Room()
        {

        }
        public Room(bool initPosizioni)
        {

        }

        public void OnPropertyChanged(string propname)
        {
        }
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public bool IsComplete => true;

        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string DescriptionOrName => string.IsNullOrEmpty(Description) ? Name : Description;


        public Point? Position { get; set; }
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public Bitmap? Map { get; set; }

        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public Apartment? Parent { get; set; }
        public int Floor { get; set; }
        public double Area { get; set; }
        public double Volume { get; set; }

        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string Display => (string.IsNullOrEmpty(Description) ? Name : Description) ?? "";

        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string DisplayPartitions => $"part: {GetPartitionNames().Count()}";

        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string FullDisplay => Id == ID_EXTERN_ROOM || Parent == null ? Display : Parent.Display + " - " + Display;

        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public string ProjectId
        {
            // ProjectId lives on the parent apartment; without one, reads yield an empty string.
            get => Parent?.ProjectId ?? string.Empty;
            set
            {
                // Without a Parent the assigned value is dropped.
                if (Parent != null) { Parent.ProjectId = value; }

            }
        }
        public override string ToString() => FullDisplay;


        /// <summary>
        /// Compared against Id and against partition R2 ids to recognise the outdoor room.
        /// </summary>
        public static string ID_EXTERN_ROOM = "10000000-0000-0000-0000-000000000001";
        public IEnumerable<BuildingPartition>? GetAllPartitions(IEnumerable<Apartment> apartments)
        {
            var parts = Building.GetAllPartitions(apartments);
            if (parts != null && parts.Count() > 0)
            {
                // Keeps partitions that touch this room on either side, R1 or R2, matched by id; a
                // null or empty result from Building is returned unfiltered.
                parts = parts.Where(p => p.R1?.Id == Id || p.R2?.Id == Id);
            }
            return parts;
        }

        public string GetPath(string type = null)
        {
            // Without a Parent the path begins with the backslash.
            return Parent?.GetPath(null) + @"\" + Display;
        }

        internal bool HasValue(IndexEnum index)
        {
            var res = false;
            // Stops at the first partition reporting true; with no partitions the result is false.
            foreach (var part in Partitions)
            {
                res = part.HasValue(index);
                if (res) { break; }
            }
            return res;
        }

        public IEnumerable<string> GetMeasures()
        {
            List<string> measures = new List<string>();
            foreach (var part in Partitions)
            {
                foreach (var position in part.Posizioni)
                {
                    // Measures are flattened in partition order, then position order.
                    measures.AddRange(position.GetMeasures());
                }
            }
            return measures;
        }

        public BuildingPartition? GetPartition()
        {
            return Partitions.FirstOrDefault();
        }

        public SourcePosition? GetPosition()
        {
            var part = Partitions.FirstOrDefault();
            if (part == null) return null;
            return part.Posizioni.FirstOrDefault();
        }

        public IBuildingElement? GetElementById(string id)
        {
            // A direct partition id match wins before the search descends into each partition.
            IBuildingElement? ret = Partitions.FirstOrDefault(p => p.Id == id);
            if (ret == null)
            {

                foreach (var partition in Partitions)
                {
                    ret = partition.GetElementById(id);
                    if (ret != null) break;
                }
            }
            return ret;
        }
        public IEnumerable<string> GetPartitionNames()
        {
            var names = Partitions.Select(p => p.Name);

            return names;
        }

        public static Room GetExternalRoom(string name, string description)
        {
            var r = new Room
            {
                Id = ID_EXTERN_ROOM,
                Name = name,
                Description = description,
                Area = 1,
                Volume = 1

            };
            return r;
        }
        public Room GetExternalRoom(Room defExternRoom)
        {
            var externRoom = defExternRoom;
            // Only R2 is checked; the last matching partition wins, otherwise the supplied default
            // is returned.
            foreach (var partition in Partitions)
            {
                if (partition.R2?.Id == ID_EXTERN_ROOM)
                {
                    externRoom = partition.R2;
                }
            }
            return externRoom;
        }


        internal bool CanSelectEquipmentNorm()
        {
            // TrueForAll returns true when there is no equipment.
            return Impianti.TrueForAll(i => i.CanSelectEquipmentNorm());
        }
    }
}
