namespace Zenvavel.Framework.Core.Common;

/// <summary>The outcome of an operation: success, or failure with an <see cref="Common.Error"/>.</summary>
public class Result
{
    protected Result(bool isSuccess, Error? error)
    {
        if (isSuccess == (error is not null))
        {
            throw new ArgumentException("A success carries no error and a failure carries one.", nameof(error));
        }

        IsSuccess = isSuccess;
        ErrorOrNull = error;
    }

    private Error? ErrorOrNull { get; }

    public bool IsSuccess { get; }

    public bool IsFailure => !IsSuccess;

    /// <summary>The failure's error; reading it from a success throws.</summary>
    public Error Error => ErrorOrNull ?? throw new InvalidOperationException("A successful result has no error.");

    public static Result Success() => new(true, null);

    public static Result Failure(Error error) => new(false, error ?? throw new ArgumentNullException(nameof(error)));

    public static Result<T> Success<T>(T value) => Result<T>.Success(value);

    public static Result<T> Failure<T>(Error error) => Result<T>.Failure(error);
}

/// <summary>A <see cref="Result"/> that carries a value when it succeeds.</summary>
public sealed class Result<T> : Result
{
    private readonly T value;

    private Result(bool isSuccess, T value, Error? error) : base(isSuccess, error)
    {
        this.value = value;
    }

    /// <summary>The success's value; reading it from a failure throws.</summary>
    public T Value => IsSuccess
        ? value
        : throw new InvalidOperationException($"A failed result has no value ({Error.Code}).");

    public static Result<T> Success(T value) => new(true, value, null);

    public static new Result<T> Failure(Error error) =>
        new(false, default!, error ?? throw new ArgumentNullException(nameof(error)));

    /// <summary>A value returned where its result is expected is a success.</summary>
    public static implicit operator Result<T>(T value) => Success(value);
}
