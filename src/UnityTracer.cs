/*
 * Adds two helpers to the linker's dependency tracer: starting it with an explicit output path,
 * and a disposable scope that pushes a dependency and pops it on Dispose, so a using block keeps
 * pushes and pops paired.
 */
using Mono.Linker;
using NiceIO;
using System;

namespace AlreTro
{
    public class UnityTracer : Tracer
    {
        public UnityTracer(LinkContext context) : base(context)
        {
        }

        public void Start(NPath outputPath)
        {
            // Set before Start so that Start writes to this file.
            DependenciesFileName = outputPath.ToString();
            Start();
        }

        public IDisposable PushScoped(object o)
        {
            return new AnnotationsDependency(this, o);
        }

        private class AnnotationsDependency : IDisposable
        {
            private readonly Tracer _tracer;

            public AnnotationsDependency(Tracer tracer, object dep)
            {
                _tracer = tracer;
                tracer.Push(dep, true);
            }

            public void Dispose()
            {
                _tracer.Pop();
            }
        }
    }
}
