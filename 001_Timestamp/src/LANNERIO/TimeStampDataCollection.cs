using System;
using System.Collections.Generic;
using System.Linq;

namespace LANNERIO
{
    /// <summary>
    /// Data collection that holds data points with timestamps. 
    /// T is the highest granularity
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class TimeStampDataCollection<T>
    {
        /// <summary>
        /// number of Data poits 
        /// </summary>
        public int Count { get { int c;  lock (dataCollection) { c = dataCollection.Count; } return c; } }
       

        /// <summary>
        /// Sorted data collection of timestamped data points.
        /// </summary>
        private readonly SortedList<DateTime, T> dataCollection;

        /// <summary>
        /// Every method locks the list itself, and the lock is re-entrant, so methods that call
        /// FindIndex while already holding it do not deadlock. Keys are unique: Add throws on a
        /// repeated timestamp, while the timestamp indexer's setter overwrites it.
        /// </summary>
        public TimeStampDataCollection()
        {
            dataCollection = new SortedList<DateTime, T>();
        }

        /// <summary>
        /// Get the data at an index
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        public KeyValuePair<DateTime, T> this[int i] {
            get
            {
                KeyValuePair<DateTime, T> res;
                
                lock (dataCollection)
                {
                   // An index outside 0..Count-1 throws ArgumentOutOfRangeException from the key
                   // list.
                   res = new KeyValuePair<DateTime, T>(dataCollection.Keys[i], dataCollection.Values[i]);                   
                }

                return res;
            } 
        }

        /// <summary>
        /// Gets date for specific time stmap
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public T this[DateTime dt] {
            // Only exact timestamps are found; a missing one throws KeyNotFoundException. Use
            // GetDataAt for the nearest point.
            get { T res; lock (dataCollection) { res = dataCollection[dt]; } return res; }
            set { lock (dataCollection) { dataCollection[dt] = value; } }
        }

        /// <summary>
        /// First timestamp in the collection
        /// </summary>
        public DateTime FirstTime
        {
            get
            {
                DateTime first;
                lock (dataCollection)
                {
                    // Throws InvalidOperationException when the collection is empty, and LastTime
                    // does the same.
                    first = dataCollection.Keys.First();
                }
                return first;                
            }
        }

        /// <summary>
        /// Last timestamp in the collection
        /// </summary>
        public DateTime LastTime
        {
           get
            {
                DateTime last;
                lock (dataCollection)
                {
                    last = dataCollection.Keys.Last();
                }
                return last;
            }
        }

        /// <summary>
        /// Adda data to the collection keyed by the curretn timestamp
        /// </summary>
        /// <param name="data"></param>
        public void Add(T data)
        {
            // Keys come from the UTC clock, which matches the cutoff in RemoveBefore(TimeSpan).
            // Two calls within one clock tick produce the same key, and the second Add throws
            // ArgumentException.
            Add(data, DateTime.UtcNow);
        }

        /// <summary>
        /// Adds date to the collection at the given time
        /// </summary>
        /// <param name="data"></param>
        /// <param name="date"></param>
        public void Add(T data, DateTime date)
        {
            lock (dataCollection)
            {
                // SortedList.Add throws ArgumentException on a duplicate key instead of replacing
                // the value.
                dataCollection.Add(date, data);
            }
        }

        /// <summary>
        /// Returns true if the twimestamp is present
        /// </summary>
        /// <param name="dt"></param>
        /// <returns></returns>
        public bool ContainsKey(DateTime dt)
        {
            lock (dataCollection) { return dataCollection.ContainsKey(dt); }
        }

        /// <summary>
        /// Clears the coection
        /// </summary>
        public void Clear()
        {
            lock (dataCollection)
            {
                dataCollection.Clear();
            }
        }

        public void RemoveAt(int index)
        {
            lock (dataCollection)
            {
                dataCollection.RemoveAt(index);
            }
        }

        /// <summary>
        /// Remove entry for date time key
        /// </summary>
        /// <param name="date"></param>
        /// <returns>True if an entry was removed</returns>
        public bool Remove(DateTime date)
        {
            bool ret;
            lock (dataCollection)
            {
                ret = dataCollection.Remove(date);
            }
            return ret;
        }

        /// <summary>
        /// Removes data before supplied timestamp
        /// </summary>
        /// <param name="date"></param>
        public void RemoveBefore(DateTime date)
        {
            lock (dataCollection)
            {
                // Keys are ascending, so removing from the front stops at the first key not
                // earlier than date. A point exactly at date stays.
                while (dataCollection.Count > 0 && dataCollection.Keys[0] < date)
                {
                    dataCollection.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Removes data before the supplied time span
        /// </summary>
        /// <param name="span"></param>
        public void RemoveBefore(TimeSpan span)
        {
            // The cutoff is UTC now minus span. For example, a 10 minute span at 12:00 UTC drops
            // keys before 11:50. DateTime comparison ignores Kind, so keys stored as local times
            // are compared as if they were UTC.
            DateTime startTiem = DateTime.UtcNow;
            startTiem -= span;
            RemoveBefore(startTiem);
        }

        /// <summary>
        /// Removes data after supplied timestamp
        /// </summary>
        /// <param name="date"></param>
        public void RemoveAfter(DateTime date)
        {
            lock (dataCollection)
            {
                // The Count check ends the loop once the list is empty, so a negative i is never
                // read. A point exactly at date stays.
                int i = dataCollection.Count - 1; 
                while (dataCollection.Count > 0 && dataCollection.Keys[i] > date)
                {
                    dataCollection.RemoveAt(i);
                    i--;
                }
            }
        }

        /// <summary>
        ///  Find the index of the given timstamp
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="exactMatch">true returns the nearest greater index when not found, false the nearest lower</param>
        /// <returns>Index of timstamp</returns>
        public int FindIndex(DateTime dt, bool exactMatch)
        {
            // An empty collection throws ArgumentOutOfRangeException, because start 0 is not below
            // Count 0.
            lock (dataCollection) { return FindIndex(dt, exactMatch, 0, dataCollection.Count); }
        }

        /// <summary>
        /// Find the index of the given timestamp
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="exactMatch"></param>
        /// <param name="start"></param>
        /// <returns>Index of timestamp</returns>
        public int FindIndex(DateTime dt, bool exactMatch, int start) {
            // Searches from start to the end of the list.
            lock (dataCollection) { return FindIndex(dt, exactMatch, start, dataCollection.Count - start); }
        } 

        /// <summary>
        /// Find the index of the given timestamp
        /// </summary>
        /// <param name="dt"></param>
        /// <param name="exactMatch">set to true to return exact (or next highest match quickly) or 
        /// false to return the nearest timestsamp with the index returned</param>
        /// <param name="start">Index to start search</param>
        /// <param name="count">number of elements to search</param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public int FindIndex(DateTime dt, bool exactMatch, int start, int count)
        {
            lock (dataCollection)
            {
                // start must be a valid index, and the window of count points must lie inside the
                // list.
                if (start < 0 || start >= dataCollection.Count) throw new ArgumentOutOfRangeException();
                if (count < 1 || (start + count > dataCollection.Count)) throw new ArgumentOutOfRangeException();
                // The probe begins at the middle of the window. Its step halves each round but
                // never drops below 1. The search stops when the probe returns to one of its last
                // two positions or cannot move without leaving the window.
                int ind = start + (count / 2);
                int startTest = -1;
                int endTest = -1;
                int resDiff = count / 2;

                int boundDir = start + count;
            
                while ((ind != startTest) && (ind != endTest) && ind >= start && ind < boundDir)
                {

                    resDiff = resDiff / 2;
                    if (resDiff <= 0) resDiff = 1;

                    endTest = startTest;
                    startTest = ind;
                    if (dataCollection.Keys[ind] > dt && (ind - resDiff >= start))
                    {
                        // search before
                        ind = ind - resDiff;
                    }
                    else if (dataCollection.Keys[ind] < dt && (ind + resDiff < boundDir))
                    {
                        // search after
                        ind = ind + resDiff;
                    }
                }

                // Example with keys 10, 20, 30, 40 and dt 25: the probe goes to 2 (30), then 1
                // (20), then back to 2 and stops. exactMatch false then gives 1, and true gives 2.
                // When dt lies outside the keys, the result lands on the other side: dt before the
                // first key gives start, and dt after the last key gives the last index. Callers
                // must check the key.
                if (dataCollection.Keys[ind] != dt)
                {
                    if (exactMatch)
                    {
                        // not found return nearest greatest
                        if (dataCollection.Keys[ind] < dt && ind + 1 < boundDir) ind = ind + 1;

                    }
                    else
                    {
                        // not found return the nearest lowest 
                        if (dataCollection.Keys[ind] > dt && ind > start) ind = ind - 1;
                    }
                }

                return ind;
            }


        }

        /// <summary>
        /// Get the data nearest to the given timestamp
        /// </summary>
        /// <param name="dt"></param>
        /// <returns>Data nearest the timestamp</returns>
        public T GetDataAt(DateTime dt)
        {
            lock (dataCollection)
            {
                int ind = FindIndex(dt, false);
                // Returns the nearest earlier point, or the first point when dt precedes every
                // key. An empty collection throws.
                return dataCollection.Values[ind];
            }

   

        }

        /// <summary>
        /// samples data at given intervals from start time until end time
        /// returning the nearest earlier value
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="Interval"></param>
        /// <returns></returns>
        public List<T> SampleData(DateTime start, DateTime end, TimeSpan Interval)
        {
            // Takes one value per step while dt <= end. For example, start 0 s, end 10 s and
            // interval 5 s give 3 values. Interval must be positive, or dt never passes end. An
            // empty collection throws.
            List<T> outData = new List<T>();
            lock (dataCollection)
            {
                int currInt = FindIndex(start, false);
                DateTime dt = start;
                while (dt <= end)
                {
                    outData.Add(dataCollection.Values[currInt]);
                    dt = dt + Interval;
                    // The index advances only after the sample time passes the current key. The
                    // search resumes at currInt and never goes back, and past the last point its
                    // value is repeated.
                    if (dt > dataCollection.Keys[currInt])
                    {
                        if (currInt + 1 < dataCollection.Count)
                        {
                            currInt = FindIndex(dt, false, currInt);
                        }
                    }
                }
            }
            return outData;
        }

        /// <summary>
        /// Gets all data in a span joining the latest
        /// </summary>
        /// <param name="span"></param>
        /// <returns></returns>
        public List<KeyValuePair<DateTime, T>> GetLastSpan(TimeSpan span)
        {
            lock (dataCollection)
            {                
                if (dataCollection.Count > 0)
                {
                    // Returns points with keys strictly after the last key minus span. For
                    // example, a last key of 12:00 and a span of 10 minutes keep keys after 11:50,
                    // and a point at exactly 11:50 is left out.
                    DateTime lastTime = dataCollection.Keys.Last() - span;
                    return dataCollection.SkipWhile(d => d.Key <= lastTime).ToList();                    
                }                
            }
            return new List<KeyValuePair<DateTime, T>>();  
        }

        /// <summary>
        /// Gets the data points within a range of timestamps inclusive
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <returns></returns>
        public List<KeyValuePair<DateTime, T>> GetDatapointsInRange(DateTime start, DateTime end)
        {
            List<KeyValuePair<DateTime, T>> res = new List<KeyValuePair<DateTime, T>>();
           
            lock (dataCollection)
            {
                if (dataCollection.Count > 0)
                {
                    int startInd = FindIndex(start, true);
                    int endInd = FindIndex(end, false);

                    // When no key lies inside the range, FindIndex returns indices just outside
                    // it, so Where keeps only keys in [start, end]. A negative Take count yields
                    // an empty list.
                    return dataCollection.Skip(startInd).Take(endInd - startInd + 1).Where(d => d.Key >= start && d.Key <= end).ToList(); 
                }
              
            }
            return res;
        }


        /// <summary>
        /// Gets the data within a range of timestamps
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="expandStart">expands the returned range to start exactly at the start time supplied</param>
        /// <param name="expandEnd">expands the returned range to end exactly at the end time supplied</param>
        /// <returns></returns>
        public List<KeyValuePair<DateTime, T>> GetDataRange(DateTime start, DateTime end, bool expandStart, bool expandEnd)
        {
            lock (dataCollection)
            {
                
                if (dataCollection.Count > 0)
                {
                    // Taking the nearest point below start and the nearest above end brackets the
                    // range, with at most one point outside on each side.
                    int startInd = FindIndex(start, false);
                    int endInd = FindIndex(end, true, startInd);

                    IEnumerable<KeyValuePair<DateTime, T>> data = dataCollection.Skip(startInd).Take(endInd - startInd + 1);
                    if (data.Count() > 0)
                    {
                        if (expandStart)
                        {
                            KeyValuePair<DateTime, T> first = data.First();
                            
                            // The point before start is dropped and replaced by a point at start
                            // carrying that earlier value, so the value held at start is kept.
                            if (first.Key< start) data = data.Skip(1);
                            if (data.Count() == 0 || data.First().Key > start) data = new KeyValuePair<DateTime, T>[] { new KeyValuePair<DateTime, T>(start, first.Value) }.Concat(data);
                        }
                        if (expandEnd)
                        {
                            // The point after end is dropped, and a point at end repeats the last
                            // value at or before end.
                            if (data.Last().Key > end) data = data.Take(data.Count() - 1);
                            if (data.Count() > 0 &&  data.Last().Key < end) data = data.Concat(new KeyValuePair<DateTime, T>[] { new KeyValuePair<DateTime, T>(end, data.Last().Value) });
                        }
                    }

                    // The Skip/Take chain is deferred and only runs here, while the lock is still
                    // held.
                    return data.ToList();

                }

            }
            return new List<KeyValuePair<DateTime, T>>();
        }

        /// <summary>
        /// Gets all data
        /// </summary>
        /// <returns></returns>
        public List<KeyValuePair<DateTime, T>> GetAll()
        {
            lock (dataCollection)
            {
                return dataCollection.ToList();
            }
        }

        /// <summary>
        /// The last data point
        /// </summary>
        /// <returns></returns>
        public KeyValuePair<DateTime, T> Last()
        {
            KeyValuePair<DateTime, T> last;
            lock (dataCollection)
            {
                // Throws InvalidOperationException on an empty collection, and First does the
                // same.
                last = dataCollection.Last();                
            }
            return last;
        }


        /// <summary>
        /// The first data poit
        /// </summary>
        /// <returns></returns>
        public KeyValuePair<DateTime, T> First()
        {
            KeyValuePair<DateTime, T> first;
            lock (dataCollection)
            {
                first = dataCollection.First();               
            }
            return first;
        }

        /// <summary>
        ///  Returns true if the named datapoints are present in the  collection  
        /// or the data falls in the range but not specifically at the sample point
        /// </summary>
        /// <param name="pointA"></param>
        /// <param name="pointB"></param>
        /// <returns></returns>
        public bool DataPointsPresent(DateTime pointA, DateTime pointB)
        {
            lock (dataCollection)
            {
                if (dataCollection.Count == 0) return false;
                int indA, indB;

                // Swapping the points makes the result independent of argument order.
                if (pointA > pointB)
                {
                    DateTime temp = pointA;
                    pointA = pointB;
                    pointB = temp;
                }

                indA = FindIndex(pointA, false);
                indB = FindIndex(pointB, true);
                // indA is the nearest point at or below pointA and indB the nearest at or above
                // pointB. A gap above 2 leaves at least two points strictly between them.
                if (indB - indA > 2)
                {
                    // middle points
                    return true;
                }

                if (dataCollection.Keys[indA] == pointA || (dataCollection.Keys[indA] >= pointA && dataCollection.Keys[indA] <= pointB))
                {
                    // start point
                    return true;
                }
                if (indA == dataCollection.Count - 1)
                {
                    // at the end
                    return false;
                }
                if (dataCollection.Keys[indA + 1] > pointB)
                {
                    return false;
                }
                if (dataCollection.Keys[indB] == pointB && dataCollection.Keys[indA] <= pointA)
                {
                    // end point
                    return true;
                }
                // in time frame but left unhted
                return true;


            }
        }


        /// <summary>
        /// Returns true if the data between the two points has changed
        /// </summary>
        /// <param name="pointA"></param>
        /// <param name="pointB"></param>
        /// <returns></returns>
        public bool HasDataChanged(DateTime pointA, DateTime pointB, Func<T, T, bool> equal)
        {
            lock (dataCollection)
            {
                if (dataCollection.Count == 0) return false;
                int indA, indB;
                T first;
               
                if (pointA > pointB)
                {
                    DateTime temp = pointA;
                    pointA = pointB;
                    pointB = temp;
                }

                indA = FindIndex(pointA, false);
                // indB is the nearest point at or below pointB, searched from indA onward.
                indB = FindIndex(pointB, false, indA);
                // Each later point up to indB is compared with this one, and equal must return
                // true for matching values. An empty collection or a single point in range gives
                // false.
                first = dataCollection.Values.ElementAt(indA);
                if (indB - indA >= 1)
                {
                    for (;indA < indB;indB--)
                    {
                        if (!equal(first, dataCollection.Values.ElementAt(indB)))
                        {
                            return true;
                        }
                    }
                }

            }
            return false;
        }


        /// <summary>
        /// Detect if the last data point has changed
        /// </summary>
        /// <param name="count"></param>        
        /// <returns></returns>
        public bool HasDataChangedIndex(int count, Func<T, T, bool> equal)
        {
            lock (dataCollection) {
                // Fewer than two points cannot show a change.
                if (dataCollection.Count >1)
                {
                    if (count > dataCollection.Values.Count)
                    {
                        count = dataCollection.Values.Count;
                    }

                    T last = dataCollection.Values.Last();

                    // The last value is compared with the count - 1 values before it. For example,
                    // 5 points and count 3 check indices 3 and 2. A count of 1 or less checks
                    // nothing.
                    for (int i = dataCollection.Values.Count -2; i >= dataCollection.Values.Count - count; i--)
                    {
                        if (!equal(last, dataCollection.Values[i])) return true;
                    }


                }

            }
            return false;
        }
    }
}
