/*
 * Records one executed navigation: the service that ran it, its order, when it ran, and its
 * payload as a string. SerializeList turns a sequence into a JSON array through a private
 * positional record whose property names match this class, and DeserializeList reads such an array
 * back into fresh instances. Equality and hashing use only the service name and the order, so two
 * records that differ in execution time or payload compare equal.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;

namespace ELBELIA.Alta.Navigation
{
    public class ExecutedNavigationData
    {
        /// <summary>
        /// The public parameterless constructor and settable properties let System.Text.Json build
        /// instances during deserialization.
        /// </summary>
        public ExecutedNavigationData() { }

        public ExecutedNavigationData( string serviceName, NavigationOrder order, DateTime executionTime, string navigationData )
        {
            NavigationServiceName = serviceName;
            NavigationOrder = order;
            ExecutionTime = executionTime;
            SerializedNavigationData = navigationData;
        }

        public DateTime ExecutionTime { get; set; }

        public NavigationOrder NavigationOrder { get; set; }

        public string NavigationServiceName { get; set; }

        public string SerializedNavigationData { get; set; }

        public static IReadOnlyList<ExecutedNavigationData> DeserializeList( string serializedData )
        {
            // Null or empty input yields null rather than an empty list, so callers must handle
            // both.
            if( string.IsNullOrEmpty( serializedData ) )
            {
                return null;
            }

            var records = JsonSerializer.Deserialize<IList<ExecutedNavigationData>>( serializedData );
            var dataList = new List<ExecutedNavigationData>();
            // Each deserialized record is copied into a new instance through the four-argument
            // constructor.
            records.ForEach( record =>
                dataList.Add( new ExecutedNavigationData( record.NavigationServiceName, record.NavigationOrder, record.ExecutionTime, record.SerializedNavigationData ) )
            );
            return dataList;
        }

        public override bool Equals( object obj )
        {
            if( obj is null )
                return false;
            if( ReferenceEquals( this, obj ) )
                return true;
            return obj.GetType() == GetType() && Equals( (ExecutedNavigationData)obj );
        }

        protected bool Equals( ExecutedNavigationData other )
        {
            // ExecutionTime and SerializedNavigationData are not compared; the hash below uses the
            // same two fields, so equal objects hash alike.
            return string.Equals( NavigationServiceName, other.NavigationServiceName ) && NavigationOrder == other.NavigationOrder;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = NavigationServiceName is not null ? NavigationServiceName.GetHashCode() : 0;
                hashCode = ( hashCode * 397 ) ^ (int)NavigationOrder;
                return hashCode;
            }
        }

        public static bool operator ==( ExecutedNavigationData left, ExecutedNavigationData right )
        {
            return Equals( left, right );
        }

        public static bool operator !=( ExecutedNavigationData left, ExecutedNavigationData right )
        {
            return !Equals( left, right );
        }

        public static string SerializeList( IEnumerable<ExecutedNavigationData> dataList )
        {
            // Enumerates the input once, and a null input throws from Select.
            IList<ExecutedNavigationDataRecord> list = dataList.Select( data => new ExecutedNavigationDataRecord( data.NavigationServiceName, data.NavigationOrder, data.ExecutionTime, data.SerializedNavigationData ) ).ToList();
            return JsonSerializer.Serialize( list );
        }

        private record ExecutedNavigationDataRecord( string NavigationServiceName, NavigationOrder NavigationOrder, DateTime ExecutionTime, string SerializedNavigationData );
    }
}
