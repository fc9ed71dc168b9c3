// Stand-in for the old Mono linker library (Mono.Linker): written from its callers in src/, with only the members they use.
using System;
using System.Collections.Generic;
using System.Linq;
using Mono.Linker.Steps;

namespace Mono.Linker
{
    // Each step is taken off the list before it runs, so steps added while the pipeline runs land in their place.
    // A target step that already ran (or is running) counts as "before everything left": steps added after it
    // go to the front of the list, in the order they are added.
    public class Pipeline
    {
        readonly List<IStep> _steps = new List<IStep>();
        readonly List<IStep> _ran = new List<IStep>();
        int _frontInserts;

        public void AppendStep(IStep step)
        {
            _steps.Add(step);
        }

        public void AddStepBefore(Type target, IStep step)
        {
            var index = _steps.FindIndex(s => s.GetType() == target);
            if (index < 0)
                throw new InvalidOperationException($"Step {target.FullName} is not in the pipeline, so nothing can be added before it.");
            Insert(index, step);
        }

        public void AddStepAfter(Type target, IStep step)
        {
            var index = _steps.FindLastIndex(s => s.GetType() == target);
            if (index >= 0)
                Insert(index + 1, step);
            else if (_ran.Any(s => s.GetType() == target))
                _steps.Insert(_frontInserts++, step);
            else
                throw new InvalidOperationException($"Step {target.FullName} is not in the pipeline, so nothing can be added after it.");
        }

        public void AddStepAfter(IStep target, IStep step)
        {
            var index = _steps.LastIndexOf(target);
            if (index >= 0)
                Insert(index + 1, step);
            else if (_ran.Contains(target))
                _steps.Insert(_frontInserts++, step);
            else
                throw new InvalidOperationException($"Step {target.GetType().FullName} is not in the pipeline, so nothing can be added after it.");
        }

        public IStep[] GetSteps()
        {
            return _steps.ToArray();
        }

        public void Process(LinkContext context)
        {
            while (_steps.Count > 0)
            {
                var step = _steps[0];
                _steps.RemoveAt(0);
                _ran.Add(step);
                _frontInserts = 0;
                context.Tracer.Push(step, false);
                step.Process(context);
                context.Tracer.Pop();
            }
        }

        void Insert(int index, IStep step)
        {
            _steps.Insert(index, step);
            if (index < _frontInserts)
                _frontInserts++;
        }
    }
}
