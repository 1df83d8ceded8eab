/*
 * Holds an ordered, non-empty list of plot positions with a cursor, and works like an enumerator
 * over collectors that can also be flipped end to end. The constructor copies the input and
 * rejects an empty list. MoveNext, MovePrevious, Reset and MoveToLastCollector move the cursor,
 * and CurrentCollector reads it, giving null once the cursor runs off either end. FlipCollectors
 * reverses the list in place and toggles IsFlipped, while ReversePieceDirection does the same but
 * keeps the cursor on the same position. Two pieces are equal when they have the same flip state
 * and the same members in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Alta.Map;
using ELBELIA.Alta.Properties;

namespace ELBELIA.Alta.Navigation
{
    public class CollectorPiece : ICollectorPiece
    {
        private const int FirstCollectorIndex = 0;

        private readonly List<PlotPosition> _collectors;

        private int _currentCollector;

        public CollectorPiece( IEnumerable<PlotPosition> positions, bool isFlipped )
        {
            if( positions == null ) throw new ArgumentNullException( "positions" );

            // Copies the sequence so that later changes to the caller's collection do not reach
            // this piece, and so that its count can be checked.
            var collectors = new List<PlotPosition>( positions );
            if( collectors.Count == 0 ) throw new ArgumentOutOfRangeException( "positions", Resource.CollectorPiece_CollectorPiece_positions_must_have_at_least_1_item_ );
            _collectors = collectors;
            IsFlipped = isFlipped;
        }

        public CollectorPiece( CollectorPiece collectorPiece )
        {
            _collectors = new List<PlotPosition>( collectorPiece.Collectors );
            IsFlipped = collectorPiece.IsFlipped;
            // Restores the cursor by finding the source's current position in the copied list; if
            // no entry matches, the cursor stays at index 0.
            CurrentCollector = collectorPiece.CurrentCollector;
        }

        public NavigationSound CurrentCollectorSound { get; set; }

        public IReadOnlyList<PlotPosition> Collectors => _collectors;

        public PlotPosition CurrentCollector
        {
            get
            {
                if( _currentCollector < _collectors.Count && _currentCollector >= 0 )
                {
                    return _collectors[_currentCollector];
                }
                return null;
            }

            set
            {
                // Matches with PlotPosition ==, so when positions repeat the first one is chosen;
                // a value not in the list leaves the cursor unchanged.
                int iIndex = _collectors.FindIndex( p => p == value );
                if( iIndex >= 0 ) _currentCollector = iIndex;
            }
        }

        /// <summary>
        /// This is index 0 of the list, which after FlipCollectors is the former last position.
        /// </summary>
        public PlotPosition CurrentPrimaryCollector => _collectors?[FirstCollectorIndex];
        public bool IsFlipped { get; private set; }

        public PlotPosition LastCollector => _collectors?.Last();

        public int NumberOfCollecters => _collectors.Count;

        public static bool operator ==( CollectorPiece left, CollectorPiece right )
        {
            return Equals( left, right );
        }

        public static bool operator !=( CollectorPiece left, CollectorPiece right )
        {
            return !Equals( left, right );
        }

        public override bool Equals( object obj )
        {
            if( ReferenceEquals( null, obj ) ) return false;
            if( ReferenceEquals( this, obj ) ) return true;
            if( obj.GetType() != GetType() ) return false;
            return Equals( (CollectorPiece)obj );
        }

        public void FlipCollectors()
        {
            _collectors.Reverse();
            IsFlipped = !IsFlipped;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Hashes only the count and flip state, because Equals compares contents without
                // regard to order or multiplicity.
                int hashCode = ( _collectors != null ? _collectors.Count : 0 );
                hashCode = ( hashCode * 397 ) ^ IsFlipped.GetHashCode();
                return hashCode;
            }
        }

        public bool MoveNext()
        {
            // The cursor may pass the end: after a false return, CurrentCollector yields null
            // until Reset or another move brings it back into range.
            _currentCollector++;

            if( _currentCollector >= _collectors.Count )
            {
                return false;
            }

            return true;
        }

        public bool MovePrevious()
        {
            // Like MoveNext, this can leave the cursor at -1, where CurrentCollector yields null.
            _currentCollector--;

            if( _currentCollector < 0 )
            {
                return false;
            }

            return true;
        }

        public bool MoveToLastCollector()
        {
            if( _collectors != null && _collectors.Count > 0 )
            {
                _currentCollector = _collectors.IndexOf( _collectors.Last() );
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when any collector in the list has this Range; PrimaryInRow below does the
        /// same for Row.
        /// </summary>
        public bool PrimaryInRange( int range ) => _collectors.FindIndex( p => p.Range == range ) < 0 ? false : true;

        public bool PrimaryInRow( int row ) => _collectors.FindIndex( p => p.Row == row ) < 0 ? false : true;

        public void Reset()
        {
            _currentCollector = FirstCollectorIndex;
        }

        public void ReversePieceDirection()
        {
            // Mirrors the index before reversing so the same position stays current: with 5
            // collectors and cursor 1, the cursor becomes 3, which is where old element 1 lands
            // after Reverse.
            _currentCollector = _collectors.Count - 1 - _currentCollector;
            FlipCollectors();
        }

        protected bool Equals( CollectorPiece other )
        {
            if( IsFlipped.Equals( other.IsFlipped ) == false )
            {
                return false;
            }
            if( Equals( _collectors, other._collectors ) )
            {
                return true;
            }
            if( _collectors.Count != other.Collectors.Count )
            {
                return false;
            }
            // With equal counts, every entry of this list must appear in the other, so [A, B]
            // equals [B, A] when IsFlipped matches.
            if( _collectors.Any( collector => !other.Collectors.Contains( collector ) ) )
            {
                return false;
            }
            return true;
        }
    }
}
