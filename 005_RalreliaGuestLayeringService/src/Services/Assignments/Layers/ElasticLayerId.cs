/*
 * A value key made of a layer id and a revision number. Two keys are equal only when both parts
 * match. Ordering compares the layer id first and the revision second. The string form is
 * "layerId#revision", for example "42#3", and ElasticLayerIdConverter parses that form back. The
 * default value is (0,0).
 */
using System;
using System.ComponentModel;

namespace Ralrelia.Guest.LayeringService.Services.Assignments.Layers
{
    [TypeConverter(typeof(ElasticLayerIdConverter))]
    public struct ElasticLayerId : IComparable<ElasticLayerId>
    {
        public const string Seperator = "#";

        public long LayerId { get; private set; }

        public int RevisionNumber { get; private set; }

        public ElasticLayerId(long layerId, int revisionNumber) : this()
        {
            this.LayerId = layerId;
            this.RevisionNumber = revisionNumber;
        }

        public bool Equals(ElasticLayerId other)
        {
            return this.LayerId == other.LayerId && this.RevisionNumber == other.RevisionNumber;
        }

        public int CompareTo(ElasticLayerId other)
        {
            if (this.LayerId == other.LayerId && this.RevisionNumber == other.RevisionNumber)
            {
                return 0;
            }

            if (this.LayerId != other.LayerId)
            {
                // The equal case has already returned, so a difference of zero or less here means
                // this layer id is smaller. For example, 3 vs 7 gives -4, which returns -1.
                return this.LayerId - other.LayerId <= 0 ? -1 : 1;
            }

            // Reached only when the layer ids match. For example, revisions 5 vs 2 give 3, which
            // returns 1.
            return this.RevisionNumber - other.RevisionNumber <= 0 ? -1 : 1;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // Only a boxed ElasticLayerId can be equal. Any other type returns false.
            return obj is ElasticLayerId && this.Equals((ElasticLayerId)obj);
        }

        public override int GetHashCode()
        {
            // Both parts feed the hash, so (1,2) and (2,1) usually hash differently.
            return this.LayerId.GetHashCode()*397 ^ this.RevisionNumber;
        }

        public override string ToString()
        {
            return $"{this.LayerId}{Seperator}{this.RevisionNumber}";
        }
    }
}
