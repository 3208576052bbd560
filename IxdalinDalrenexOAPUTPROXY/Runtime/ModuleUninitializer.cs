/*
 * Keeps one shared stack of cleanup handlers and runs them when the application domain unloads or
 * the process exits. Handlers are registered through AddHandler on the static _ModuleUninitializer
 * instance, whose private constructor hooks SingletonDomainUnload to both events. Registration and
 * the run share one lock. Stack enumeration yields the newest entry first, so handlers run in
 * reverse registration order.
 */
using System;
using System.Collections;
using System.Security;

namespace OAPOCAFWUTProxy.Runtime
{
   internal sealed class ModuleUninitializer : Stack
   {
      private static Object _lock = new Object();
      internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

      [SecuritySafeCritical]
      internal void AddHandler(EventHandler handler)
      {
         lock (_lock)
         {
            // Prepares the handler ahead of time so it can run in a constrained execution region
            // during unload.
            System.Runtime.CompilerServices.RuntimeHelpers.PrepareDelegate(handler);
            this.Push(handler);
         }
      }

      [SecurityCritical]
      static ModuleUninitializer()
      {
      }

      [SecuritySafeCritical]
      private ModuleUninitializer()
      {
         EventHandler uninitHandler = new EventHandler(this.SingletonDomainUnload);
         AppDomain.CurrentDomain.DomainUnload += uninitHandler;
         AppDomain.CurrentDomain.ProcessExit += uninitHandler;
      }

      [System.Runtime.ConstrainedExecution.PrePrepareMethod]
      [SecurityCritical]
      private void SingletonDomainUnload(Object source, EventArgs arguments)
      {
         lock (_lock)
         {
            foreach (EventHandler handler in this)
               handler(source, arguments);
         }
      }
   }
}

namespace OAPOCAFWUTProxy.Runtime
{
   [Serializable]
   internal class OpenMPWithMultipleAppdomainsException : Exception
   {
      /// <summary>
      /// Lets the exception be rebuilt from serialized data.
      /// </summary>
      protected OpenMPWithMultipleAppdomainsException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
         : base(info, context)
      {
      }
      public OpenMPWithMultipleAppdomainsException()
      {
      }
   }
}
