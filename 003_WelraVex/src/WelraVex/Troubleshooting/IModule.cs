using System.Threading;
using System.Threading.Tasks;

namespace WelraVex.Troubleshooting
{
    /// <summary>
    /// One troubleshooter step: looks at the input and reports what it found.
    /// </summary>
    internal interface IModule<TIn, TOut>
    {
        Task<TOut> Execute(TIn input, CancellationToken cancellationToken);

        bool IsSupported(TIn input);
    }
}
