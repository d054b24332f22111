/*
 * Implements the base of a mutable object that can be frozen, copied or shared by reference, and
 * that reports its changes to subscribed handlers. One byte of flags holds the next-use mode, the
 * frozen state, the reference-override bit and whether a shared field holds handlers. Depending on
 * that flag, the shared field is read either as a cached frozen clone or as handler storage.
 * Setters of derived classes call WritePreamble, change their data, then WritePostscript, which
 * validates and raises Changed; embedded values pass through EmbeddedChangeableWriter and
 * EmbeddedChangeableReader. When a value is stored, ComplexTypeSetterInternal picks a frozen
 * clone, a copy or the object itself, and copies handlers into copies and references so that inner
 * changes reach the outer subscribers.
 */
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.Windows
{
    /// <summary>
    /// Helper methods for working with changeables from outside the class.
    /// </summary>
    public class ChangeableHelper
    {
        /// <summary>
        /// The private constructor keeps this class from being instantiated; its three members are
        /// static.
        /// </summary>
        private ChangeableHelper()
        {
        }

        /// <summary>
        /// Used to remove a single instance association in Changeable handler.
        /// Currently this is being used in setters to remove association from oldValue
        /// </summary>
        public static void UnsubscribeChangeable(Changeable changeable, EventHandler handlerToRemove)
        {
            // Null and unchangeable values are skipped, because the Changed accessors throw on a
            // frozen object, and a frozen object holds no handlers to remove.
            if (changeable != null && changeable.IsChangeable)
            {
                changeable.Changed -= handlerToRemove;
            }
        }

        /// <summary>
        /// Given a will-be-changeable value which is presently unhandled, get a value to store, respecting
        /// the changeable's next use and the given usage override.
        /// </summary>
        /// <param name="changeable">the changeable to "use"</param>
        /// <param name="handlerToAssociate">
        /// this is the delegate that will later be called when the returned changeable object changes, such as when something
        /// inside of that object mutates.
        /// </param>
        /// <param name="usageOverride">
        /// control over the "use" otherwise defined by the changeable.  The default of NoOverride obeys the changeable's
        /// StatusOfNextUse.  ForceUnchangeable always yields an unchangeable value; PreferChangeableReference yields a
        /// changeable reference when the changeable allows that override.
        /// </param>
        public static Changeable UseChangeable(Changeable changeable, EventHandler handlerToAssociate, ChangeableUsageOverride usageOverride)
        {
            // A null container means nothing is written into a container and no container handlers
            // are copied; handlerToAssociate is hooked up only when the result is a copy or the
            // value itself.
            Changeable currentValue = Changeable.ComplexTypeSetterInternal(null,changeable,handlerToAssociate,usageOverride);
            return currentValue;
        }

        /// <summary>
        /// Predicate is used to enumerate this object's change handlers and remove those matching the predicate criteria.
        /// </summary>
        public static bool RemoveHandlersMatchingProfile(Changeable changeable, MatchesProfilePredicate predicate)
        {
            // Forwards to the internal instance method; a null changeable throws
            // NullReferenceException.
            return changeable.RemoveHandlersMatchingProfile(predicate);
        }
    }

    /// <summary>
    /// Base class for objects that may mutate and can tell subscribers when they do.
    ///
    /// StatusOfNextUse controls what a consumer gets when the object is used (default is Unchangeable):
    /// -Unchangeable: an unchangeable clone is handed out (cached until the object is written to).
    /// -ChangeableCopy: a changeable copy is handed out.
    /// -ChangeableReference: the object itself is handed out and its handlers are kept so that changes are reported.
    ///
    /// CanMakeUnchangeable tells whether the object can be made unchangeable; MakeUnchangeable does it.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), Guid("fdb04b52-7ab3-4328-b8c2-b3452fafb11c")]
    public abstract partial class Changeable
    {
        /// <summary>
        /// Uses UIContext.CurrentContext as the owning context, so later accesses are checked
        /// against it.
        /// </summary>
        protected Changeable()
            : this(UIContext.CurrentContext)
        {
        }

        protected Changeable(UIContext context)
        {
            // A null context turns off every VerifyContext check for this object.
            _uiContext = context;
        }

        /// <summary>
        /// Creates a copy of this object.
        /// </summary>
        /// <returns>The copy of this object.</returns>
        public Changeable Copy()
        {
            VerifyContext();
            // A frozen source is cloned shallowly, so by CloneCore's contract its contained
            // objects are shared, while a changeable source is cloned deeply.
            Changeable result = CloneCore(/* shallow  */ !IsChangeable);
            // The result must be a new changeable object that carries no handlers yet; a derived
            // CloneCore that returns null, a frozen object or one already holding handlers makes
            // Copy throw.
            if (result == null || result.IsStorageForHandler || !result.IsChangeable)
            {
                throw new InvalidOperationException(SR.Get(SRID.Changeable_CloneCoreIncorrect));
            }

            return result;
        }

        /// <summary>
        /// CanMakeUnchangeable returns false if one of our subvalues is a changeable value,
        /// is owned by somebody else, and is not yet unchangeable.
        /// </summary>
        public bool CanMakeUnchangeable
        {
            get
            {
                // An already frozen object reports true without asking MakeUnchangeableCore, so
                // the derived checks run only on changeable objects.
                return (!IsChangeable ||
                        MakeUnchangeableCore(
                            /* isChecking */ true));
            }
        }

        /// <summary>
        /// Method to make object unchangeable.
        /// </summary>
        public void MakeUnchangeable()
        {
            // Freezes for real; if MakeUnchangeableCore throws because freezing is impossible,
            // this object's flags are left as they were.
            MakeUnchangeable(/* isChecking */ false);
        }

        /// <summary>
        /// Method to get if object is changeable. Calling MakeUnchangeable method
        /// on the this object makes it false.
        /// </summary>
        public bool IsChangeable
        {
            get
            {
                
                // Masking with 0x03 isolates the two usage bits, and only the value 0x01 means
                // frozen. Example: _state 0x12 (override bit plus ChangeableCopy) masks to 0x02,
                // so the object is changeable.
                bool isChangeable = (_state & InternalState.ChangeableUseChangeableReference) != InternalState.Unchangeable;

                VerifyContext(); // Fine to do this after we check the flags.  if you are unchangeable you are still off limits
                                 // to the wrong thread
                return isChangeable;
            }
        }

        /// <summary>
        /// Indexed by the two low usage bits: 0 maps to Unchangeable, 1 (a frozen object) also maps
        /// to Unchangeable, 2 to ChangeableCopy and 3 to ChangeableReference.
        /// </summary>
        static private UseStatus[] _internalMappings = new UseStatus[] {UseStatus.Unchangeable, UseStatus.Unchangeable, UseStatus.ChangeableCopy, UseStatus.ChangeableReference};

        [DefaultValue(UseStatus.Unchangeable)]
        public UseStatus StatusOfNextUse
        {
            get
            {
                VerifyContext();

                // The ORed mask equals 0x03, so the index is always 0 to 3 and stays inside the
                // four-entry table.
                uint index = (uint)_state & (uint)(InternalState.ChangeableUseUnchangeable | InternalState.Unchangeable | InternalState.ChangeableUseChangeableCopy | InternalState.ChangeableUseChangeableReference);
                UseStatus result = _internalMappings[index];

                if (result == UseStatus.Unchangeable)
                {
                    // A requested frozen use that cannot be honored because MakeUnchangeableCore
                    // reports false is reported as ChangeableCopy, so ComplexTypeSetterInternal
                    // hands out a copy instead.
                    if (!CanMakeUnchangeable)
                    {
                        return UseStatus.ChangeableCopy;
                    }
                }
                return result;
            }

            set
            {
                // Throws on a frozen object and drops any cached frozen clone before the value
                // changes.
                WritePreamble();
                // The comparison uses the reported status. Example: stored bits 0 reported as
                // ChangeableCopy, then set to ChangeableCopy, leaves the bits at 0 and raises
                // nothing.
                if (StatusOfNextUse != value)
                {
                    // keep every bit except the usage bits
                    uint temporaryState = (uint)_state & ~ChangeableUseMask;
                    switch (value)
                    {
                        case UseStatus.Unchangeable:
                            _state = InternalState.ChangeableUseUnchangeable;
                            break;

                        case UseStatus.ChangeableCopy:
                            _state = InternalState.ChangeableUseChangeableCopy;
                            break;

                        case UseStatus.ChangeableReference:
                            _state = InternalState.ChangeableUseChangeableReference;
                            break;
                    }

                    // Restores the preserved flags. Example: _state 0x14 with value
                    // ChangeableReference keeps 0x14, sets 0x03 and yields 0x17.
                    _state |= (InternalState)temporaryState;

                    // Raised only when the status actually differed; with no stored handlers
                    // OnChanged does nothing.
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// Normally when passing a value around we will copy changeable values.  This flag tells us to override
        /// that behavior and to pass changeable references when the consumer prefers them.
        /// </summary>
        /// <remarks>
        /// Only use this if you are certain that the next consumer is capable of handling
        /// changeable references instead of copies.
        /// </remarks>
        [DefaultValue(false)]
        public bool AllowChangeableReferenceOverride
        {
            get
            {
                VerifyContext();
                // Bit 0x10 lies outside the usage bits, so StatusOfNextUse writes preserve it.
                return (_state & InternalState.AllowChangeableReferenceOverrideBit) == InternalState.AllowChangeableReferenceOverrideBit;
            }
            set
            {
                // Like the other setters, this requires a changeable object and clears the cached
                // frozen clone even when the value ends up unchanged.
                WritePreamble();
                if (AllowChangeableReferenceOverride != value)
                {
                    // The bit is read only when a value is stored with PreferChangeableReference;
                    // the object itself is then shared instead of following StatusOfNextUse.
                    if (value)
                    {
                        _state |= InternalState.AllowChangeableReferenceOverrideBit;
                    }
                    else
                    {
                        _state &= ~InternalState.AllowChangeableReferenceOverrideBit;
                    }
                    OnChanged();
                }
            }
        }

        /// <summary>
        /// Gets the UIContext this object is associated with.
        /// </summary>
        public UIContext UIContext
        {
            get
            {
                // Returns the field without VerifyContext, so any thread can read it; it is null
                // after MakeUnchangeable.
                return _uiContext;
            }
        }

        /// <summary>
        /// This event may fire if you get a reference to a changeable you didn't create and somebody changes it.  if you asked
        /// for a copy then you know you own the instance you got and no one can mutate it.  But if you ask for an object that
        ///may-change you must subscribe to this event for notification!
        /// </summary>
        public event EventHandler Changed
        {
            add
            {
                // Subscribing or unsubscribing throws on a frozen object; the cached frozen clone
                // is not cleared here.
                InternalVerifier(/*checkChangeable*/ true, /*clearClone*/ false);

                if (value != null)
                {
                    // The handler is registered with a count of one, then PropagateEventHandler
                    // lets a derived class subscribe the same handler on its contained
                    // changeables, so their changes reach this subscriber too.
                    HandlerAdd(value);
                    PropagateEventHandler(value, /* adding = */ true);
                }
            }

            remove
            {
                InternalVerifier(/*checkChangeable*/ true, /*clearClone*/ false);
                if (value != null)
                {
                    // Removal mirrors addition, taking the handler off the contained changeables
                    // as well.
                    HandlerRemove(value);
                    PropagateEventHandler(value, /* adding = */ false);
                }
            }
        }

        /// <summary>
        /// Tells whether this object can be made unchangeable.  An object whose next use is a changeable reference
        /// cannot be made unchangeable.
        /// </summary>
        /// <param name="isChecking">isChecking - if true, does not change the contents only checks</param>
        protected virtual bool MakeUnchangeableCore(bool isChecking)
        {
            // Reads the usage bits through the same table as StatusOfNextUse; in the base class
            // only ChangeableReference mode blocks freezing.
            if (_internalMappings[(uint)_state & (uint)(InternalState.ChangeableUseUnchangeable | InternalState.Unchangeable | InternalState.ChangeableUseChangeableCopy | InternalState.ChangeableUseChangeableReference)] != UseStatus.ChangeableReference)
            {
                return true;
            }

            if (isChecking)
            {
                // In checking mode the refusal is reported as false instead of an exception.
                return false;
            }

            // Reached only when actually freezing an object whose next use is a shared reference.
            throw new InvalidOperationException(SR.Get(SRID.Changeable_CantBeUnchangeable));
        }

        /// <summary>
        /// Call this once (as the last thing at the leaf of where you want it to the be called) to validate any values.
        /// </summary>
        protected virtual void ValidateObjectState()
        {
        }

        /// <summary>
        /// Lets derived changeables propagate a handler down to the changeables they contain.
        /// </summary>
        /// <param name="handler">the handler we need to propagate</param>
        /// <param name="adding">adding or subtracting?</param>
        protected virtual void PropagateEventHandler(EventHandler handler, bool adding)
        {
        }

        /// <summary>
        /// Adds or removes a handler on the given changeable if it is still changeable.
        /// </summary>
        /// <param name="changeable">The changeable to subscribe to or unsubscribe from</param>
        /// <param name="handler">The one we are listening to</param>
        /// <param name="adding">Whether we are adding or subtracting.</param>
        static protected void ModifyHandlerIfChangeable(Changeable changeable, EventHandler handler, bool adding)
        {
            // Null and frozen changeables are skipped because the Changed accessors throw on
            // frozen objects, so derived PropagateEventHandler overrides can pass their subvalues
            // here directly.
            if (changeable != null && changeable.IsChangeable)
            {
                if (adding)
                {
                    changeable.Changed += handler;
                }
                else
                {
                    changeable.Changed -= handler;
                }
            }
        }

        /// <summary>
        /// Notifies the stored handlers that this object has changed.
        /// </summary>
        protected virtual void OnChanged()
        {
            // Handlers live in the shared field only while StorageIsForHandlers is set; otherwise
            // that field may hold a cached clone, and nothing is invoked.
            if (IsStorageForHandler)
            {
                // The object itself is passed as sender, with EventArgs.Empty.
                HandlerInvoke(this);
            }
        }

        /// <summary>
        /// WritePreamble - call this before you have done anything
        /// </summary>
        protected void WritePreamble()
        {
            // We are being changed, drop the cached unchangeable clone
            InternalVerifier(/*checkChangeable*/ true, /*clearClone*/ true);
        }

        /// <summary>
        /// ReadPreamble - call this before you have done anything.
        /// </summary>
        protected void ReadPreamble()
        {
            // Reads need only the context check and are allowed on frozen objects.
            VerifyContext();
        }

        /// <summary>
        /// WritePostscript - call this if you did something
        /// </summary>
        protected void WritePostscript()
        {
            // Validation runs before notification, so an exception from ValidateObjectState keeps
            // Changed from being raised.
            ValidateObjectState();
            OnChanged();
        }

        /// <summary>
        /// Should be called by the setter.  Will return the value that should be stored for the embedded changeable.
        /// </summary>
        /// <param name="newChangeable">Changeable being set</param>
        /// <param name="originalChangeable">Changeable currently being set</param>
        protected virtual System.Windows.Changeable EmbeddedChangeableWriter(Changeable originalChangeable /* could be null */, Changeable newChangeable /* could be null*/)
        {
            // Requires this container to be changeable and drops its cached frozen clone before
            // the old value is detached.
            WritePreamble();
            // Only an old value that stores handlers can carry handlers copied from this
            // container, so other old values need no cleanup.
            if (originalChangeable != null && originalChangeable.IsStorageForHandler)
            {
                originalChangeable.VerifyContext();
            
                if (IsStorageForHandler)
                {
                    // Takes this container's handlers off the old value, subtracting the counts
                    // they were added with, then has the old value's contained changeables drop
                    // them through PropagateEventHandler.
                    originalChangeable.HandlerRemove(this);
                    HandlerPropagateHandlers(originalChangeable, /*add*/ false);
                }
            }


            // The new value is then chosen and hooked up as in any setter; with no delegate, this
            // container's handlers are copied into a copy or reference result.
            return ComplexTypeSetterInternal(this /* container */, newChangeable /* value */, null /* delegateToAssociate */, ChangeableUsageOverride.NoOverride);
        }

        /// <summary>
        /// Should be called by the getter.  Will return the changeable a caller should get.
        /// </summary>
        /// <param name="value">The changeable that we are getting</param>
        protected virtual System.Windows.Changeable EmbeddedChangeableReader(Changeable value /* could be null */)
        {
            VerifyContext();
            Changeable result = value;

            // A frozen embedded value inside a changeable container is handed out as a changeable
            // copy; frozen containers and changeable embedded values return the stored instance.
            if (value != null && IsChangeable && !value.IsChangeable)
            {
                // We are changeable but the embedded value is not, so hand out a changeable copy of it.
                result = value.Copy();
                // The copy is not stored back, so each read of a frozen embedded value makes a
                // fresh copy.
                if (IsStorageForHandler)
                {
                    // Transfer our handlers so that changes to the copy are heard.
                    result.HandlerAdd(this);
                }
            }

            return result;
        }

        /// <summary>
        /// Makes the changeable passed in unchangeable, or only checks whether that is possible.
        /// </summary>
        /// <param name="changeable">The changeable we are making unchangeable.</param>
        /// <param name="isChecking">Whether we want to actually do it or merely check.</param>
        static protected bool MakeUnchangeable(Changeable changeable, bool isChecking)
        {
            // A null subvalue counts as freezable, so derived MakeUnchangeableCore overrides can
            // pass optional fields straight through.
            return changeable == null || (changeable.MakeUnchangeable(isChecking));
        }

        /// <summary>
        /// Returns an unchangeable instance of the changeable: the changeable itself if it is already unchangeable,
        /// otherwise a cached or new unchangeable clone.
        /// </summary>
        /// <param name="changeable">The changeable we are cloning.</param>
        static protected Changeable CloneDownToUnchangeable(Changeable changeable)
        {
            Changeable result;

            // Null passes through, and an already frozen object is its own frozen version.
            if (changeable == null)
            {
                result = null;
            }
            else if (!changeable.IsChangeable)
            {
                result = changeable;
            }
            else
            {
                // The context is checked only here, because reading the cache or cloning touches
                // the changeable's state.
                changeable.VerifyContext() ;
                // A cached clone is returned as it is; WritePreamble clears it, so it is not
                // reused after a write.
                if (changeable.LastUnchangeableClone != null)
                {
                    result = changeable.LastUnchangeableClone;
                }
                else
                {
                    // Shallow is false, so by CloneCore's contract contained objects are cloned
                    // rather than shared with the still-changeable original.
                    result = changeable.CloneCore(/*shallow*/false); // When we are copy we want a deep copy always
                    // If the clone cannot be frozen, it is returned changeable and not cached, so
                    // a caller asking for a frozen value may get a changeable one, and the next
                    // call clones again.
                    if (result.CanMakeUnchangeable)
                    {
                        result.MakeUnchangeable();
                        // Caching takes effect only when the original has no handler storage,
                        // since the LastUnchangeableClone setter ignores writes while the shared
                        // field holds handlers.
                        changeable.LastUnchangeableClone = result;
                    }
                }
            }

            return result;
        }


        /// <summary>
        /// Method to all derived classes clone the current object if needed.
        /// If shallowClone is false , then all the contained objects have to be cloned else they should be shared.
        /// </summary>
        protected abstract Changeable CloneCore(bool shallowClone);

        /// <summary>
        /// Chooses which value to store when a changeable is set.  Checks how the changeable is getting used and
        /// returns the value itself, a copy or an unchangeable clone as appropriate.
        /// </summary>
        /// <param name="container">Changeable being written into, may be null</param>
        /// <param name="value">Value being set</param>
        /// <param name="delegateToAssociate">
        /// this is the delegate that will later be called when the returned changeable object changes.
        /// </param>
        /// <param name="usageOverride">Override of the value's next use</param>
        static internal Changeable ComplexTypeSetterInternal(Changeable container, Changeable value, EventHandler delegateToAssociate/* might be null */, ChangeableUsageOverride usageOverride)
        {
            Changeable newValue = null;

            if (container != null)
            {
                // Writing into a container requires it to be changeable and invalidates its cached
                // frozen clone.
                container.WritePreamble();
            }

            // Null and frozen values are stored as they are, with no clone or handler work.
            if (value == null || !value.IsChangeable)
            {
                newValue = value;
            }
            else
            {
                // The value's own context is checked before its flags and status are read.
                value.VerifyContext();
                UseStatus nextUseStatus;

                // Example: with PreferChangeableReference and the override bit set, the value is
                // shared by reference; without the bit it falls back to its own StatusOfNextUse,
                // as NoOverride and unknown overrides do.
                switch(usageOverride)
                {
                    case ChangeableUsageOverride.NoOverride:
                        nextUseStatus = value.StatusOfNextUse;
                        break;

                    // ForceUnchangeable leads to CloneDownToUnchangeable, which can still return a
                    // changeable clone when freezing is impossible.
                    case ChangeableUsageOverride.ForceUnchangeable:
                        nextUseStatus = UseStatus.Unchangeable;
                        break;

                    case ChangeableUsageOverride.PreferChangeableReference:
                        if (value.AllowChangeableReferenceOverride)
                        {
                            nextUseStatus = UseStatus.ChangeableReference;
                        }
                        else
                        {
                            nextUseStatus = value.StatusOfNextUse;
                        }
                        break;

                    default:
                        nextUseStatus = value.StatusOfNextUse;
                        break;
                }

                switch(nextUseStatus)
                {
                    case UseStatus.Unchangeable:
                        {
                            // Here we return an unchangeable clone.
                            newValue = CloneDownToUnchangeable(value);
                        }
                        break;

                    case UseStatus.ChangeableCopy:
                        {
                            // Here we give a copy of the value to use instead of the value itself.
                            newValue = value.Copy();
                            // When the container has no context, the copy's context is cleared as
                            // well, so the stored copy skips context checks just as its container
                            // does.
                            if (container != null && container.UIContext == null)
                            {
                                newValue._uiContext = null;
                            }
                            // With no delegate, the container's handlers are copied into the new
                            // copy; with a delegate, only the delegate is attached.
                            PropagateHandlerIntoResult(newValue, container, delegateToAssociate);
                        }
                        break;

                    case UseStatus.ChangeableReference:
                        {
                            // A shared reference must belong to the container's context; the check
                            // is skipped when either side has no context.
                            if (container != null && container.UIContext != null && value.UIContext != null && container.UIContext != value.UIContext)
                            {
                                throw new InvalidOperationException(SR.Get(SRID.Changeable_AttemptToUseInnerValueWithDifferentUIContext));
                            }

                            // Here we give the changeable itself back and hook up the handlers.
                            newValue = value;
                            // The same instance may be stored in several containers, and each one
                            // adds its handlers to it.
                            PropagateHandlerIntoResult(newValue, container, delegateToAssociate);
                        }
                        break;
                }
            }
            return newValue;
        }

        /// <summary>
        /// Assists writers in making sure they automatically transfer handlers out of changeables that they are given or contained.  Namely
        /// this lets writers implement handler support if they are storing changeables and offering clones/changeble references to them.
        /// </summary>
        /// <param name="result">what are you writing</param>
        /// <param name="container">what are you writing into (otherwise known as "this")</param>
        /// <param name="delegateToAssociate">is a client that has subscribed to this values changed event anyway and does not need to be notified seperately</param>
        private static void PropagateHandlerIntoResult(Changeable result, Changeable container, EventHandler delegateToAssociate)
        {
            // Container handlers are copied only when no delegate is given and the container
            // stores handlers; when neither applies, the result gets no handlers.
            bool isExpressionPropagation = delegateToAssociate == null && container != null && container.IsStorageForHandler;
            if (isExpressionPropagation)
            {
                if (!result.IsStorageForHandler)
                {
                    // Setting this flag switches the result's shared field from a cached-clone
                    // slot to handler storage before any handler is added.
                    result._state |= InternalState.StorageIsForHandlers;
                }
                // Adds each container handler with its count, then lets the result's contained
                // changeables subscribe them through PropagateEventHandler.
                result.HandlerAdd(container);

                container.HandlerPropagateHandlers(result, /* adding */ true);
            }
            else if (delegateToAssociate != null)
            {
                if (!result.IsStorageForHandler)
                {
                    result._state |= InternalState.StorageIsForHandlers;
                }
                // The delegate is registered with a count of one and pushed into the result's
                // contained changeables.
                result.HandlerAdd(delegateToAssociate);
                result.PropagateEventHandler(delegateToAssociate, /* adding */ true);
            }
        }

        #region "HelperFunctionsAndProperties"

        /// <summary>
        /// Throws if we are required to be changeable and are not, verifies the context, and
        /// optionally clears the cached unchangeable clone.
        /// </summary>
        /// <param name="checkChangeable"> Whether or not it is required that we be changeable</param>
        /// <param name="clearClone"> Whether or not we should eliminate any other unchangeable instances</param>
        private void InternalVerifier(bool checkChangeable, bool clearClone)
        {
            // The changeable check comes first, so a frozen object throws before the context is
            // checked or the clone cleared.
            if (checkChangeable && !IsChangeable)
            {
                throw new InvalidOperationException(SR.Get(SRID.Changeable_MustBeChangeable,GetType().FullName));
            }

            VerifyContext();

            if (clearClone)
            {
                // Clearing goes through the property, which ignores the write while the shared
                // field holds handlers, so handlers are not lost here.
                LastUnchangeableClone = null;
            }
        }

        /// <summary>
        /// Verifies access from the UIContext this object is associated with, if any.
        /// </summary>

        private void VerifyContext()
        {
            // Objects without a context skip the thread check entirely.
            if (UIContext != null)
            {
                UIContext.VerifyAccess();
            }
        }

        /// <summary>
        /// This function will make this object and its hierarchy unchangeable if it is possible to do so. This method
        /// should not be overridden. Classes implementing Changeable should override MakeUnchangeableCore.
        /// </summary>
        /// <param name="isChecking">If it is set, then the method will just return if it is possible to make the changeable object unchangeable.</param>
        private bool MakeUnchangeable(bool isChecking)
        {
            // Check if we are called on correct context
            VerifyContext();
            if (isChecking)
            {
                // Checking mode skips the IsChangeable test and asks MakeUnchangeableCore
                // directly; in the base class that answers true for a frozen object, whose usage
                // bits map to Unchangeable.
                return MakeUnchangeableCore(/*isChecking*/ true);
            }

            if (IsChangeable)
            {
                // Derived freezing runs first; if it throws, this object's flags and context are
                // left as they were.
                MakeUnchangeableCore(/*isChecking*/ false);
                // The handler bits stay until the handlers below have been told.
                _state = InternalState.Unchangeable | (_state & (InternalState)HandlerBitsMask);
                // After this the object has no context, so later VerifyContext calls on it return
                // without checking.
                _uiContext = null;

                if (IsStorageForHandler)
                {
                    // we have to let people know that we are now unchangeable, in case they were counting
                    // on us to tell them when we became changed
                    HandlerInvoke(this);
                }

                // The shared field is emptied, dropping any cached clone or handler storage; a
                // frozen object keeps neither.
                _handlerStorageOrLastClone = null;
                _state = InternalState.Unchangeable;
            }
            // Freezing an already frozen object changes nothing and still reports true.
            return true;
        }

        /// <summary>
        /// Invokes the stored handlers, whether they are kept as a single handler or in a dictionary.
        /// </summary>
        private void HandlerInvoke(object sender)
        {
            // Singleton mode is in effect whenever the dictionary flag is clear, even with no
            // handler stored, hence the null check.
            if (IsHandlerSingleton)
            {
                EventHandler del = SingletonHandler;
                if (del != null)
                {
                    del.Invoke(sender, EventArgs.Empty);
                }
            }
            else
            {
                // Keys are copied into an array before any handler runs, so a handler that
                // subscribes or unsubscribes during the call cannot break the dictionary
                // enumeration.
                EventHandler[] handlerList = new EventHandler[ListenerDictionary.Count];
                int i = 0;
                foreach (DictionaryEntry entry in ListenerDictionary)
                {
                    // Each distinct delegate is called once; its count in the dictionary value
                    // plays no part here.
                    handlerList[i++] = (EventHandler)entry.Key;
                }

                for (i=0; i<handlerList.Length; i++)
                {
                    handlerList[i].Invoke(sender, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// The predicate lets the caller define which subscribers to match and remove
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        internal bool RemoveHandlersMatchingProfile(MatchesProfilePredicate predicate)
        {
            bool somethingRemoved = false;
            if (IsStorageForHandler)
            {
                if (IsHandlerSingleton)
                {
                    EventHandler del = SingletonHandler;
                    // Target is null for static handlers, and the predicate receives that null as
                    // it is.
                    if (del != null && predicate(del.Target))
                    {
                        // A match loses one registration, since HandlerRemove passes a count of
                        // one.
                        HandlerRemove(del);
                        somethingRemoved = true;
                    }
                }
                else
                {
                    ArrayList markedForRemoval = null;
                    EventHandler candidateHandlerInstance;
                    foreach(DictionaryEntry dictEntry in ListenerDictionary)
                    {
                        candidateHandlerInstance = (EventHandler)dictEntry.Key;
                        if (predicate(candidateHandlerInstance.Target))
                        {
                            if (markedForRemoval == null)
                            {
                                markedForRemoval = new ArrayList();
                            }

                            //We mark all the instances that we need to remove and then remove at the very end rather
                            //than removing as we encounter them. This is done to avoid messing up the enumerator.
                            markedForRemoval.Add(candidateHandlerInstance);
                            somethingRemoved = true;
                        }
                    }
                    // markedForRemoval is set whenever somethingRemoved is true, because both are
                    // set in the same branch.
                    if(somethingRemoved)
                    {
                        //We need to remove the handlers only after the enumerator is done enumerating.
                        foreach(EventHandler currentEventHandler in markedForRemoval)
                        {
                            HandlerRemove(currentEventHandler);
                        }
                    }
                }
            }

            // True if at least one handler matched; an object without handler storage returns
            // false.
            return somethingRemoved;
        }

        private void HandlerAdd(EventHandler handler)
        {
            // Direct subscriptions and removals pass a count of one, while the Changeable
            // overloads below pass the stored counts.
            HandlerAddCore(handler, 1);
        }

        private void HandlerRemove(EventHandler handler)
        {
            HandlerRemoveCore(handler, 1);
        }

        private void HandlerAdd(Changeable changeableWhosHandlersShouldBeAdded)
        {
            // Copies another object's handlers with their counts: in singleton mode the one
            // handler and SingletonCount, otherwise each dictionary key with its uint count.
            if (changeableWhosHandlersShouldBeAdded.IsHandlerSingleton)
            {
                HandlerAddCore(changeableWhosHandlersShouldBeAdded.SingletonHandler, changeableWhosHandlersShouldBeAdded.SingletonCount);
            }
            else
            {
                foreach (DictionaryEntry entry in changeableWhosHandlersShouldBeAdded.ListenerDictionary)
                {
                    HandlerAddCore((EventHandler)entry.Key, (uint)entry.Value);
                }
            }
        }

        private void HandlerRemove(Changeable changeableWhosHandlersShouldBeRemoved)
        {
            // Subtracts exactly the counts the other object stores, mirroring
            // HandlerAdd(Changeable), so an add and a later remove of the same source balance.
            if (changeableWhosHandlersShouldBeRemoved.IsHandlerSingleton)
            {
                HandlerRemoveCore(changeableWhosHandlersShouldBeRemoved.SingletonHandler, changeableWhosHandlersShouldBeRemoved.SingletonCount);
            }
            else
            {
                foreach (DictionaryEntry entry in changeableWhosHandlersShouldBeRemoved.ListenerDictionary)
                {
                    HandlerRemoveCore((EventHandler)entry.Key, (uint)entry.Value);
                }
            }
        }

        /// <summary>
        /// Tells the given changeable about each of our handlers.
        /// </summary>
        /// <param name="changeableToPropagateInto">This is the changeable we are going to tell about the handlers</param>
        /// <param name="adding">Are we adding or subtracting</param>
        private void HandlerPropagateHandlers(Changeable changeableToPropagateInto, bool adding)
        {
            // Unlike HandlerAdd, this registers nothing on the target itself; it only calls the
            // target's PropagateEventHandler, which reaches its contained changeables and does
            // nothing in the base class.
            if (IsHandlerSingleton)
            {
                EventHandler del = SingletonHandler;
                if (del != null)
                {
                    changeableToPropagateInto.PropagateEventHandler(del, adding);
                }
            }
            else
            {
                EventHandler dictHandler;
                foreach (DictionaryEntry entry in ListenerDictionary)
                {
                    dictHandler = (EventHandler)entry.Key;
                    changeableToPropagateInto.PropagateEventHandler(dictHandler, adding);
                }
            }
        }
        #endregion HelperFunctionsAndProperties
        #region "Handler Helpers"

        //We don't want to pre-allocate handler storage, because it makes for huge overhead.

        //We begin with a single handler because the expected usage scenario is not to have
        //multiple listeners for the event, and when multiple listeners are needed we shift
        //into dictionary use.

        //Dictionary usage doesn't have good memory characteristics when there are few items
        //since the base cost of the dictionary is heavy.
        private void SwapToDictionary(uint additionalCountForSingleton)
        {
            // The singleton and its count are read first because the shared field is overwritten
            // below.
            EventHandler SingletonResult = SingletonHandler;
            uint previousSingletonCount = SingletonCount;

            _state |= InternalState.HandlerIsDictionary;
            // Nulling the field makes the ListenerDictionary getter create a fresh dictionary on
            // the next line.
            _handlerStorageOrLastClone = null;
            // Example: a singleton held with count 2 plus one more registration becomes a
            // dictionary entry with count 3.
            ListenerDictionary[SingletonResult] = previousSingletonCount + additionalCountForSingleton;
        }

        private void HandlerAddCore(EventHandler handler, uint count)
        {
            if (!IsStorageForHandler)
            {
                // The field held at most a cached clone; it now holds the handler.
                _state |= InternalState.StorageIsForHandlers;
                _handlerStorageOrLastClone = null;
            }

            if (IsHandlerSingleton)
            {
                if (SingletonHandler == null)
                {
                    SingletonHandler = handler;
                    SingletonCount = (ushort)count;
                }
                else if (SingletonHandler == handler && SingletonCount + count <= ushort.MaxValue)
                {
                    SingletonCount = (ushort)(SingletonCount + count);
                }
                else if (SingletonHandler == handler)
                {
                    SwapToDictionary(count);
                }
                else
                {
                    SwapToDictionary(0);
                    ListenerDictionary[handler] = count;
                }
            }
            else
            {
                object previous = ListenerDictionary[handler];
                ListenerDictionary[handler] = (previous == null ? 0 : (uint)previous) + count;
            }
        }

        private void HandlerRemoveCore(EventHandler handler, uint count)
        {
            if (!IsStorageForHandler)
            {
                return;
            }

            if (IsHandlerSingleton)
            {
                if (SingletonHandler != handler)
                {
                    return;
                }
                if (count < SingletonCount)
                {
                    SingletonCount = (ushort)(SingletonCount - count);
                    return;
                }
            }
            else
            {
                object previous = ListenerDictionary[handler];
                if (previous == null)
                {
                    return;
                }
                if (count < (uint)previous)
                {
                    ListenerDictionary[handler] = (uint)previous - count;
                    return;
                }
                ListenerDictionary.Remove(handler);
                if (ListenerDictionary.Count > 0)
                {
                    return;
                }
            }

            // The last handler is gone: the field goes back to holding no handlers.
            _handlerStorageOrLastClone = null;
            SingletonCount = 0;
            _state &= ~(InternalState.StorageIsForHandlers | InternalState.HandlerIsDictionary);
        }

        private bool IsStorageForHandler
        {
            get
            {
                // Bit 0x04 decides whether the shared field holds handlers or a cached frozen
                // clone.
                return ((_state & InternalState.StorageIsForHandlers) != 0);
            }
        }

        private bool IsHandlerSingleton
        {
            get
            {
                // Bit 0x08 clear means singleton mode, which is also the state of an object with
                // no handlers.
                return ((_state & InternalState.HandlerIsDictionary) == 0);
            }
        }

        private EventHandler SingletonHandler
        {
            get
            {
                // Meaningful only while IsStorageForHandler is set and IsHandlerSingleton is true.
                return (EventHandler)_handlerStorageOrLastClone;
            }

            set
            {
                _handlerStorageOrLastClone = value;
            }
        }

        private ushort SingletonCount
        {
            get
            {
                // The count is a ushort, while dictionary values hold uint counts.
                return _singletonHandlerCount;
            }

            set
            {
                _singletonHandlerCount = value;
            }
        }

        private IDictionary ListenerDictionary
        {
            get
            {
                // Created on first access, so reading this property in dictionary mode always
                // yields a dictionary.
                if (_handlerStorageOrLastClone == null)
                {
                    // Hybrid dictionary will maintain a list or a dictionary based on size.
                    _handlerStorageOrLastClone = new HybridDictionary(5);
                }
                return (IDictionary)_handlerStorageOrLastClone;
            }
        }

        #endregion HandlerHelpers
        #region ClonesUnchangeablesHelpers

        private Changeable LastUnchangeableClone
        {
            get
            {
                if (IsStorageForHandler)
                {
                    // The field holds handlers, so there is no cached clone.
                    return null;
                }

                // Reached only while handler storage is off; the field is otherwise read through
                // the handler properties.
                return (Changeable)_handlerStorageOrLastClone;
            }
            set
            {
                // Writes are dropped while the field holds handlers, so neither caching nor
                // clearing can overwrite them.
                if (!IsStorageForHandler)
                {
                    _handlerStorageOrLastClone = value;
                }
            }
        }
        #endregion ClonesUnchangeablesHelpers

        /// <summary>
        /// Covers the two usage bits, the InternalState values 0 to 3.
        /// </summary>
        private const uint ChangeableUseMask = 0x03;

        /// <summary>
        /// Covers StorageIsForHandlers and HandlerIsDictionary.
        /// </summary>
        private const uint HandlerBitsMask = 0x0C;

        /// <summary>
        /// Starts at zero: changeable, next use Unchangeable, no handlers, override off.
        /// </summary>
        private InternalState _state;

        /// <summary>
        /// Registration count for the one handler kept in singleton mode.
        /// </summary>
        private ushort _singletonHandlerCount;

        /// <summary>
        /// This field is overloaded in the face of not being a storage for handler.
        /// In that case it should contain either null or an unchangeable clone of us.
        /// This clone needs to be invalidated on write, since it is only of our state from before.
        /// In the storage for handler case, it contains an EventHandler or a HybridDictionary that is storing
        /// EventHandlers as the keys.  Clearly this cannot be invalidated on write!
        /// </summary>
        private object _handlerStorageOrLastClone;

        /// <summary>
        /// Set by the constructor, and cleared by MakeUnchangeable or by ComplexTypeSetterInternal
        /// for a copy stored in a container without a context.
        /// </summary>
        private UIContext _uiContext;

        /// <summary>
        /// The low two bits form one field with four values rather than independent flags; the
        /// higher bits are true flags.
        /// </summary>
        [Flags]
        private enum InternalState : byte
        {
            /// <summary>
            /// Zero in the low bits means changeable with next use Unchangeable, not a frozen
            /// object.
            /// </summary>
            ChangeableUseUnchangeable               = 0x00,
            Unchangeable                            = 0x01,
            ChangeableUseChangeableCopy             = 0x02,
            ChangeableUseChangeableReference        = 0x03,
            StorageIsForHandlers                    = 0x04,
            HandlerIsDictionary                     = 0x08,
            AllowChangeableReferenceOverrideBit     = 0x10
        }
    }
}
