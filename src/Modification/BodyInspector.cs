/*
 * Gives analysis code the current method body plus a fixed set of evaluators, each built once and
 * handed this inspector at construction. The BodyScan of the body is created lazily on first
 * access and then reused; ResetOnBodyChanged drops it so the next access scans the body again.
 */
using Mono.Cecil.Cil;
using AlreTro.Modification.Branching;
using AlreTro.Modification.Stack;

namespace AlreTro.Modification
{
    public class BodyInspector : IBodyInspector, IResetOnBodyChanged
    {
        private readonly MethodModificationContext _methodContext;
        private readonly StackEvaluator _stackEvaluator;
        private readonly CallEvaluator _callEvaluator;
        private readonly BranchEvaluator _branchEvaluator;
        private readonly SideEffectEvaluator _sideEffectEvaluator;
        private readonly StaticConstructorAnalyzer _staticConstructorAnalyzer;
        private BodyScan _scan;
        public BodyInspector(MethodModificationContext methodContext)
        {
            _methodContext = methodContext;
            _stackEvaluator = new StackEvaluator(this);
            _callEvaluator = new CallEvaluator(this, methodContext.Context);
            _branchEvaluator = new BranchEvaluator(this);
            _sideEffectEvaluator = new SideEffectEvaluator(this);
            _staticConstructorAnalyzer = new StaticConstructorAnalyzer(this);
        }

        /// <summary>
        /// Read through the method on every access, so it reflects a replaced Body, unlike the
        /// cached scan.
        /// </summary>
        public MethodBody Body => _methodContext.Method.Body;

        public BodyScan Scan
        {
	        get
	        {
	            if(_scan == null)
	                _scan = new BodyScan(Body);

	            return _scan;
	        }
        }

		public StackEvaluator StackEvaluator => _stackEvaluator;
		public CallEvaluator CallEvaluator => _callEvaluator;
		public BranchEvaluator BranchEvaluator => _branchEvaluator;
		public StaticConstructorAnalyzer StaticConstructorAnalyzer => _staticConstructorAnalyzer;
        public SideEffectEvaluator SideEffectEvaluator => _sideEffectEvaluator;

        public void ResetOnBodyChanged()
        {
            // Only the scan is cleared; the evaluators are kept across body changes.
            _scan = null;
        }
    }
}
