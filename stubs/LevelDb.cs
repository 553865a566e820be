// Stand-in for the LevelDb binding: the same calls, handed on to the RocksDB package. A failing
// call raises Error instead of throwing.
using System;
using System.Collections;
using System.Collections.Generic;
using RocksDbSharp;

namespace LevelDb {
	public class Value {
		public byte[] Data { get; }

		internal Value(byte[] data) {
			Data = data;
		}
	}

	public class WriteBatch : IDisposable {
		internal readonly RocksDbSharp.WriteBatch Batch = new RocksDbSharp.WriteBatch();

		public void Put(byte[] key, byte[] value) {
			Batch.Put(key, value);
		}

		public void Delete(byte[] key) {
			Batch.Delete(key);
		}

		public void Dispose() {
			Batch.Dispose();
		}
	}

	public class Database : IDisposable, IEnumerable<KeyValuePair<byte[], Value>> {
		private RocksDb _db;

		public event Action<Database, Exception> Error;

		/// <summary>
		/// Opens the store at path, created when missing; a store that cannot be opened throws.
		/// </summary>
		public Database(string path) {
			System.IO.Directory.CreateDirectory(path);
			_db = RocksDb.Open(new DbOptions().SetCreateIfMissing(true), path);
		}

		public void Put(byte[] key, byte[] value) {
			_Do(db => db.Put(key, value));
		}

		public void Delete(byte[] key) {
			_Do(db => db.Remove(key));
		}

		public void Write(WriteBatch batch) {
			_Do(db => db.Write(batch.Batch));
		}

		private void _Do(Action<RocksDb> op) {
			try {
				op(_db ?? throw new ObjectDisposedException(nameof(Database)));
			} catch (Exception e) {
				Error?.Invoke(this, e);
			}
		}

		/// <summary>
		/// Records in key order.
		/// </summary>
		public IEnumerator<KeyValuePair<byte[], Value>> GetEnumerator() {
			using (var it = _db.NewIterator()) {
				for (it.SeekToFirst(); it.Valid(); it.Next())
					yield return new KeyValuePair<byte[], Value>(it.Key(), new Value(it.Value()));
			}
		}

		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		public void Dispose() {
			_db?.Dispose();
			_db = null;
		}
	}
}
