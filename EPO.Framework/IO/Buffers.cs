namespace EPO.Framework.IO
{
	/// <summary>A reused array: GetBuffer gives one of at least the size asked (at least minSize while
	/// AllowAllocMinBuffer is on); Truncate drops it when it is above keepSize.</summary>
	public class ReusableBuffer<T>
	{
		private readonly int minSize;
		private readonly int keepSize;
		private T[] buffer;

		protected ReusableBuffer (int minSize, int keepSize)
		{
			this.minSize = minSize;
			this.keepSize = keepSize;
			AllowAllocMinBuffer = true;
		}

		public bool AllowAllocMinBuffer { get; set; }

		public T[] GetBuffer (int atLeast)
		{
			if (buffer == null || buffer.Length < atLeast)
				buffer = new T[AllowAllocMinBuffer && atLeast < minSize ? minSize : atLeast];
			return buffer;
		}

		public void Truncate ()
		{
			if (buffer != null && buffer.Length > keepSize)
				buffer = null;
		}
	}

	public class ByteBuffer : ReusableBuffer<byte>
	{
		public ByteBuffer (int minSize, int keepSize)
			: base (minSize, keepSize)
		{
		}
	}

	public class CharBuffer : ReusableBuffer<char>
	{
		public CharBuffer (int minSize, int keepSize)
			: base (minSize, keepSize)
		{
		}
	}
}
