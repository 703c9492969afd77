using System;
using WelraVex.Extensions;

namespace WelraVex
{
	/// <summary>The outcome of an operation: success, or failure with its message and whether it was a cancellation.</summary>
	public class Envelope
	{
		protected Envelope(bool isSuccessful, string error, bool? isCancellation)
		{
			IsSuccessful = isSuccessful;
			Error = error;
			IsCancellation = isCancellation;
		}

		public bool IsSuccessful { get; }

		/// <summary>Why it failed (null on success).</summary>
		public string Error { get; }

		/// <summary>Whether the failure was a cancellation by the user (null on success).</summary>
		public bool? IsCancellation { get; }

		public static Envelope Success() => new Envelope(true, null, null);

		public static Envelope Failure(string message, bool isCancel = false) => new Envelope(false, message, isCancel);

		public static Envelope Failure(Exception ex) => new Envelope(false, ex?.Message, ex?.IsCancellation() ?? false);

		/// <summary>This outcome carrying a result.</summary>
		public Envelope<T> With<T>(T result) => new Envelope<T>(IsSuccessful, Error, IsCancellation, result);
	}

	/// <summary>The outcome of an operation that gives a <typeparamref name="T"/> when it succeeds.</summary>
	public class Envelope<T> : Envelope
	{
		internal Envelope(bool isSuccessful, string error, bool? isCancellation, T result) : base(isSuccessful, error, isCancellation)
		{
			Result = result;
		}

		public T Result { get; }

		public static Envelope<T> Success(T result) => new Envelope<T>(true, null, null, result);

		public static new Envelope<T> Failure(string message, bool isCancel = false) => new Envelope<T>(false, message, isCancel, default);

		public static new Envelope<T> Failure(Exception ex) => new Envelope<T>(false, ex?.Message, ex?.IsCancellation() ?? false, default);
	}
}
