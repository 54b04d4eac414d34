/*
 * Stand-in for Android.Database of Mono.Android: a cursor over rows held in memory, which is
 * what the download manager and the content resolver answer with.
 */
using System;
using System.Collections.Generic;

namespace Android.Database
{
    public interface ICursor : Android.Runtime.IJavaObject
    {
        int GetColumnIndex(string columnName);
        bool MoveToFirst();
        string GetString(int columnIndex);
        int GetInt(int columnIndex);
        void Close();
    }

    /// <summary>A cursor over rows added to it, before the first row until moved.</summary>
    public class MatrixCursor : Java.Lang.Object, ICursor
    {
        readonly string[] columns;
        readonly List<object[]> rows = new List<object[]>();

        public MatrixCursor(string[] columnNames)
        {
            columns = columnNames;
        }

        /// <summary>
        /// This stub does not check the row's length, unlike Android's MatrixCursor, which throws
        /// IllegalArgumentException when it differs from the column count.
        /// </summary>
        public void AddRow(object[] columnValues)
        {
            rows.Add(columnValues);
        }

        public int Position { get; private set; } = -1;

        public bool IsClosed { get; private set; }

        public int GetColumnIndex(string columnName)
        {
            return Array.IndexOf(columns, columnName);
        }

        public bool MoveToPosition(int position)
        {
            Position = Math.Max(-1, Math.Min(position, rows.Count));
            return Position >= 0 && Position < rows.Count;
        }

        public bool MoveToFirst()
        {
            return MoveToPosition(0);
        }

        object Value(int columnIndex)
        {
            if (Position < 0 || Position >= rows.Count)
            {
                // This stub throws IndexOutOfRangeException, where Android throws
                // CursorIndexOutOfBoundsException.
                throw new IndexOutOfRangeException("Index " + Position + " requested, with a size of " + rows.Count);
            }
            return rows[Position][columnIndex];
        }

        public string GetString(int columnIndex)
        {
            return Value(columnIndex)?.ToString();
        }

        public int GetInt(int columnIndex)
        {
            return Convert.ToInt32(Value(columnIndex) ?? 0);
        }

        public void Close()
        {
            IsClosed = true;
        }

        protected override void Dispose(bool disposing)
        {
            Close();
        }
    }
}
