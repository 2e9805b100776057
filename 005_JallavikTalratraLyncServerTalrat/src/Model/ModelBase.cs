/*
 * Base for view models: it raises PropertyChanged for bindings and holds command and input binding
 * collections that other code can fill. All three RaisePropertyChanged overloads end in the
 * virtual single-name overload, so an override there sees every notification. The lambda overload
 * turns an expression such as () => Name into "Name" through ExtractPropertyName, which rejects
 * anything that is not an instance property with a getter on this type. That overload also raises
 * "bHasChanged".
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Jallavik.Talratra.LyncServer.TalratraServerAdmin.Model
{
    public class ModelBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Dispatcher of the thread that runs the constructor, captured once per instance.
        /// </summary>
        private readonly Dispatcher m_CurrentDispatcher;

        /// <summary>
        /// Both collections are created empty in the constructor and only exposed read-only, so
        /// callers add to them but cannot replace them.
        /// </summary>
        private readonly CommandBindingCollection m_CommandBindings;
        private readonly InputBindingCollection m_InputBindings;
        public event PropertyChangedEventHandler PropertyChanged;

        public CommandBindingCollection CommandBindings
        {
            get
            {
                return m_CommandBindings;
            }
        }

        public InputBindingCollection InputBindings
        {
            get
            {
                return m_InputBindings;
            }
        }

        public ModelBase()
        {
            m_CurrentDispatcher = Dispatcher.CurrentDispatcher;
            m_CommandBindings   = new CommandBindingCollection();
            m_InputBindings     = new InputBindingCollection();
        }

        protected virtual void RaisePropertyChanged(string eigenschaftsName)
        {
            // Copying the delegate to a local keeps a handler that unsubscribes between the null
            // check and the call from causing a NullReferenceException.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(eigenschaftsName));
            }
        }

        /// <summary>
        /// Raises each name in array order; an empty array raises nothing.
        /// </summary>
        protected void RaisePropertyChanged(params string[] eigenschaftsNamen)
        {
            foreach (var name in eigenschaftsNamen)
            {
                RaisePropertyChanged(name);
            }
        }

        protected void RaisePropertyChanged<T>(Expression<Func<T>> eigenschaftsLamdaAusdruck)
        {
            string eigenschaftsName = ExtractPropertyName(eigenschaftsLamdaAusdruck);
            RaisePropertyChanged(eigenschaftsName);
            // Only this overload adds the "bHasChanged" notification; the string overloads do not.
            RaisePropertyChanged("bHasChanged");
        }

        /// <summary>
        /// Checks run in order, each throwing ArgumentException. A method call body fails the
        /// MemberExpression test, and a field fails the PropertyInfo test. With () =&gt;
        /// Name.Length, the member is String.Length, whose declaring type is not assignable from
        /// this type, so it throws.
        /// </summary>
        private string ExtractPropertyName<T>(Expression<Func<T>> eigenschaftsAusdruck)
        {
            if (eigenschaftsAusdruck == null)
            {
                throw new ArgumentNullException("eigenschaftsAusdruck");
            }

            var memberExpression = eigenschaftsAusdruck.Body as MemberExpression;
            if (memberExpression == null)
            {
                throw new ArgumentException(
                    "Der Ausdruck ist kein Member-Lamda-Ausdruck (MemberExpression).",
                    "eigenschaftsAusdruck");
            }

            var property = memberExpression.Member as PropertyInfo;
            if (property == null)
            {
                throw new ArgumentException("Der Member-Ausdruck greift nicht auf eine Eigenschaft zu.",
                                            "eigenschaftsAusdruck");
            }

            // Passes when the property is declared on this runtime type or on one of its base
            // types.
            if (!property.DeclaringType.IsAssignableFrom(GetType()))
            {
                throw
                    new ArgumentException(
                        "Die referenzierte Eigenschaft gehört nicht zum gewünschten Typ.",
                        "eigenschaftsAusdruck");
            }

            // The true argument also finds non-public getters.
            var getMethod = property.GetGetMethod(true);
            if (getMethod == null)
            {
                throw
                    new ArgumentException(
                        "Die referenzierte Eigenschaft hat keine 'get' - Methode.",
                        "eigenschaftsAusdruck");
            }
            if (getMethod.IsStatic)
            {
                throw
                    new ArgumentException(
                        "Die refrenzierte Eigenschaft ist statisch.",
                        "eigenschaftsAusdruck");
            }

            return memberExpression.Member.Name;
        }
    }
}
