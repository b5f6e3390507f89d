// Stand-in for Prism.Commands.DelegateCommand and DelegateCommand<T> (Prism is not served here).
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;

namespace Prism.Commands
{
    public abstract class DelegateCommandBase : ICommand
    {
        private readonly SynchronizationContext? _context = SynchronizationContext.Current;

        public event EventHandler? CanExecuteChanged;

        /// <summary>Raises CanExecuteChanged on the thread that created the command.</summary>
        public void RaiseCanExecuteChanged()
        {
            var handler = CanExecuteChanged;
            if (handler == null) return;
            if (_context != null && _context != SynchronizationContext.Current)
                _context.Post(_ => handler(this, EventArgs.Empty), null);
            else
                handler(this, EventArgs.Empty);
        }

        /// <summary>Raises CanExecuteChanged whenever the named property of its owner changes.</summary>
        protected void Observe<TProperty>(Expression<Func<TProperty>> propertyExpression)
        {
            // Only the last member is watched, on an owner evaluated once, so () => A.B keeps
            // observing B on the A of that moment. Prism's own command follows every link of the
            // chain and rejects an expression that is already observed.
            if (propertyExpression.Body is not MemberExpression member)
                throw new ArgumentException("The expression must name a property.", nameof(propertyExpression));
            var owner = member.Expression == null ? null
                : Expression.Lambda<Func<object?>>(Expression.Convert(member.Expression, typeof(object))).Compile()();
            if (owner is INotifyPropertyChanged notifier)
                notifier.PropertyChanged += (_, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == member.Member.Name)
                        RaiseCanExecuteChanged();
                };
        }

        bool ICommand.CanExecute(object? parameter) => CanExecuteCore(parameter);
        void ICommand.Execute(object? parameter) => ExecuteCore(parameter);
        protected abstract bool CanExecuteCore(object? parameter);
        protected abstract void ExecuteCore(object? parameter);
    }

    public class DelegateCommand : DelegateCommandBase
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public DelegateCommand(Action executeMethod) : this(executeMethod, () => true) { }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute() => _execute();
        public bool CanExecute() => _canExecute();

        public DelegateCommand ObservesProperty<TType>(Expression<Func<TType>> propertyExpression)
        {
            Observe(propertyExpression);
            return this;
        }

        protected override bool CanExecuteCore(object? parameter) => CanExecute();
        protected override void ExecuteCore(object? parameter) => Execute();
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public DelegateCommand(Action<T> executeMethod) : this(executeMethod, _ => true) { }

        /// <summary>
        /// Real Prism's DelegateCommand&lt;T&gt; throws here when T is a non-nullable value type,
        /// but this stub accepts it.
        /// </summary>
        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
        {
            _execute = executeMethod ?? throw new ArgumentNullException(nameof(executeMethod));
            _canExecute = canExecuteMethod ?? throw new ArgumentNullException(nameof(canExecuteMethod));
        }

        public void Execute(T parameter) => _execute(parameter);
        public bool CanExecute(T parameter) => _canExecute(parameter);

        public DelegateCommand<T> ObservesProperty<TType>(Expression<Func<TType>> propertyExpression)
        {
            Observe(propertyExpression);
            return this;
        }

        protected override bool CanExecuteCore(object? parameter) => CanExecute((T)parameter!);
        protected override void ExecuteCore(object? parameter) => Execute((T)parameter!);
    }
}
