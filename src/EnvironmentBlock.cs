#region Using Directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Win32;

using Wintellect.PowerCollections;

#endregion

namespace Garletor.Tools.Chainer
{
    /// <summary>
    /// Handles preparation of the environment variable block for child processes.
    /// </summary>
    /// <remarks>Evaluates the environment variables and sets them in the environment
    /// block of the current process. This allows child processes to inherit the
    /// environment block and use the variables without knowng how to access the
    /// system or user environment areas.
    /// <para>
    /// Child processes get their environment from the current process environment
    /// block, not the system or user areas. Normally, the environment block mirrors
    /// the variables in the system and user areas. But, the block can diverge for a
    /// few reasons, as described in KB104011 (http://www.microsoft.com/en-us/download/details.aspx?id=17657).
    /// If the child processes are not inheriting the expected environment variable 
    /// values, it is possible that the process is inheriting the containing process's 
    /// environment block, not the system or user block.
    /// </para>
    /// <para>
    /// The update type controls whether new variables are added to the block and
    /// whether variables no longer present in the registry are removed from it.
    /// These steps ensure that the block's contents match the contents of the
    /// system and user areas, even when the block has diverged.
    /// </para>
    /// </remarks>
    public class EnvironmentBlock
    {
        // Type to use for update.
        public EnvironmentUpdateType UpdateType { get; set; }

        // Enumeration of the various areas of interest in the registry.
        enum EnvironmentRegistry
        {
            /// <summary>
            /// Declaration order matters: Update reads System, then User, then Volatile, so a later
            /// area's value for the same name replaces an earlier one.
            /// </summary>
            System, User, Volatile
        }

        // Used to manage the evaluation process.
        class ExpansionInfo
        {
            /// <summary>
            /// Raw registry text, read with expansion suppressed, so any %name% references are
            /// still present.
            /// </summary>
            public readonly string UnexpandedForm;
            /// <summary>
            /// True only for REG_EXPAND_SZ values; plain strings are written as they stand even if
            /// they contain percent signs.
            /// </summary>
            public readonly bool IsExpandable;
            public ExpansionInfo( string varValue, bool needsExpansion )
            {
                UnexpandedForm = varValue;
                IsExpandable   = needsExpansion;
            }
        }

        /// <summary>
        /// The type of update required, depending on the volatility of the environment.
        /// </summary>
        public enum EnvironmentUpdateType
        {
            /// <summary>
            /// Initial or simple update of variables.
            /// </summary>
            UpdateOnly    = 0x00,
            /// <summary>
            /// Add any new variables.
            /// </summary>
            AddNew        = 0x01,
            /// <summary>
            /// Remove any deleted variables.
            /// </summary>
            RemoveDeleted = 0x02,
            /// <summary>
            /// Add any new variables, remove any deleted variables.
            /// </summary>
            AddAndRemove  = 0x03,
        }

        //--------------------------------------------------------------------
        // Public methods

        /// <summary>
        /// Synchronizes the environment with the registry and assigns the results to the 
        /// operating environment block.
        /// </summary>
        /// <remarks>
        /// <para>You can call an update several times whilst preparing the environment.</para>
        /// </remarks>
        public void Update()
        {
            // Read the registry and create one list of all variables. The last variable 
            // read with the same name, overwrites (supersedes) any previous entry. This 
            // implements the Windows' Session/User/Process scoping hierarchy.
            OrderedDictionary<string, ExpansionInfo> allVars = new OrderedDictionary<string, ExpansionInfo>( StringComparer.OrdinalIgnoreCase );
            // Order is significant: a User value replaces a System value of the same name, and a
            // Volatile value replaces both, because later additions overwrite earlier keys.
            allVars.AddMany( ReadEnvironmentVariables( EnvironmentRegistry.System   ) );
            allVars.AddMany( ReadEnvironmentVariables( EnvironmentRegistry.User     ) );
            allVars.AddMany( ReadEnvironmentVariables( EnvironmentRegistry.Volatile ) );

            // Calculate the evaluation order for the variables.
            IList<string> evaluationOrder = CalculateExpansionOrder( Algorithms.ReadOnly<string, ExpansionInfo>( allVars ) );

            // Set (and add, if required) the environment variables.
            SetAndAddVariables( Algorithms.ReadOnly<string, ExpansionInfo>( allVars ), Algorithms.ReadOnly( evaluationOrder ) );

            // Remove obsolete variables, if required.
            RemoveDeletedVariables( Algorithms.ReadOnly( evaluationOrder ) );
        }

        /// <summary>
        /// Returns a diagnostic texoutput for the current instance of the class.
        /// </summary>
        /// <returns>A string description of the instance.</returns>
        public override String ToString()
        {
            // Shows the update mode, which decides both adding and removing behaviour.
            return String.Format( "{0}: Update method: {1}",
                                  GetType().FullName,
                                  UpdateType );
        }

        //--------------------------------------------------------------------
        // Private methods

        // Private methods to help split up Update() into managable chunks.
        private void SetAndAddVariables( IDictionary<string, ExpansionInfo> allVars,
                                         IList<string> evaluationOrder )
        {
            // Walking in dependency order means every referenced variable already holds its
            // expanded value by the time a referring variable is expanded.
            foreach ( string varName in evaluationOrder )
            {
                // Set only? Or add new as well?
                if ( ( UpdateType == EnvironmentUpdateType.AddAndRemove ) ||
                     ( UpdateType == EnvironmentUpdateType.AddNew       ) ||
                     ( Environment.GetEnvironmentVariable( varName ) != null ) )
                {
                    // This code has to expand vars, rather than set the unexpanded value directly.
                    // That's because setting "PATH" ( set PATH=%PATH% ) is discarded, and
                    // setting foo to "%bar%" fails in the case where bar exists later in the evaluation.
                    // The approach here is to expand as necessary. This is done on a call-by-call
                    // basis, not in the second pass because updates after the initial update are
                    // possible. Plus, for the PATH variable, this saves another call to the Environment
                    // class to retrieve the current value.
                    if ( allVars[ varName ].IsExpandable )
                        Environment.SetEnvironmentVariable( varName, Environment.ExpandEnvironmentVariables( allVars[ varName ].UnexpandedForm ) );
                    else
                        Environment.SetEnvironmentVariable( varName, allVars[ varName ].UnexpandedForm );
                }
            }
        }

        /// <summary>
        /// Clears any process variable whose name the registry no longer supplies, so the block
        /// matches the registry exactly. Setting a variable to an empty string deletes it from the
        /// process block.
        /// </summary>
        private void RemoveDeletedVariables( IList<string> evaluationOrder )
        {
            if ( ( UpdateType == EnvironmentUpdateType.RemoveDeleted ) ||
                 ( UpdateType == EnvironmentUpdateType.AddAndRemove ) )
            {
                // GetEnvironmentVariables returns a snapshot, so deleting entries inside this loop
                // does not disturb the enumeration.
                foreach ( DictionaryEntry entry in Environment.GetEnvironmentVariables() )
                {
                    // Environment names are case-insensitive, so a name whose casing differs from
                    // the registry's entry is kept.
                    if ( !evaluationOrder.Contains( entry.Key as String, StringComparer.OrdinalIgnoreCase ) )
                        Environment.SetEnvironmentVariable( entry.Key as String, "" );
                }
            }
        }

        // Evaluation (expansion) of the environment variables is potentially very
        // complex. This method breaks the overall task into two. It then uses another
        // method to evaluate each variable in an order such that any values with
        // references are later in the order than their references. I.e. by the time we
        // get to a variable with a references, the environment block contains the referee's
        // evaluated value.
        private IList<string> CalculateExpansionOrder( IDictionary<string, ExpansionInfo> allVars )
        {
            // Setup a list with all the NEW variables in it, so we are working with
            // a disposable copy of the supplied allVars parameter while evaluating.
            List<Pair<string, ExpansionInfo>> vars = new List<Pair<string, ExpansionInfo>>( allVars.Count );
            // Enumerating the ordered dictionary keeps the System, User, Volatile sequence, so
            // variables with no references enter the order in registry order.
            foreach ( KeyValuePair<string, ExpansionInfo> item in allVars )
            {
                vars.Add( new Pair<string, ExpansionInfo>( item ) );
            }

            // Setup an empty list. Each evaluated value goes into this list.
            List<string> expansionOrder = new List<string>( allVars.Count );

            // Now enter the loop that manages the overall evaluation. The algorithm
            // works to evaluate variables, place each evaluated variable into an ordered
            // list, remove it from the list of variables and cycle through the list of
            // remaining variables. A variable that still refers to an unevaluated variable
            // is moved to the end of the list. To guard against an infinite loop when the
            // remaining variables refer to each other, the number of fruitless cycles (where
            // no variable could be placed in the ordered list) is limited to the number of
            // remaining variables.
            uint fruitlessCycles = 0;
            // The loop stops when every variable has been placed, or when a full pass over the
            // remaining variables places none. Example: if 3 variables remain and all 3 are
            // requeued in a row, the count reaches 3 and the loop exits.
            while ( ( vars.Count > 0 ) && ( fruitlessCycles < vars.Count ) )
            {
                // Next variable for evaluation order list.
                Pair<string, ExpansionInfo> item = vars[ 0 ];
                // Removing the item first means the predicate below checks only the other
                // remaining variables. A value that refers to itself, as in PATH=%PATH%;x,
                // therefore counts as primitive and expands against the current process value.
                vars.RemoveAt( 0 );

                // If this variable is already in the ordered list, we will not place it
                // there again. In this event, we reset the fruitless cycle count.
                if ( expansionOrder.Contains( item.First ) )
                {
                    // Each name appears in allVars only once, so this branch is defensive; it
                    // still counts as progress.
                    fruitlessCycles = 0;
                }
                // If this variable has no references to other variables, it is safe to place
                // it in the expansion order list now. We therefore reset the fruitless cycle
                // count because a new variable was added to the list.
                else if ( IsPrimitive( vars ).Invoke( item ) )
                {
                    // Any placement counts as progress, so the counter restarts from zero.
                    fruitlessCycles = 0;
                    expansionOrder.Add( item.First );
                }
                // Otherwise, it has a reference to another variable, and that other variable
                // may not have been evaluated yet, so we have to put this variable back in
                // the list, so it moves down in the table. We also start
                // coutning fruilessly now, since we have not evaluated a new variable.
                else
                {
                    // The item goes to the back of the queue, so every other remaining variable is
                    // tried before it comes up again.
                    fruitlessCycles += 1;
                    vars.Add( item );
                }
            }

            // Exiting the loop if non-empty means that we had fruitless cycles but had not
            // handled all variables. This implies that we have circular references in our
            // list. The evaluated environment variables cannot be used in this case, since
            // they cannot be evaluated.
            if ( vars.Count > 0 )
            {
                // Thrown before anything is written, so a cycle such as A=%B%, B=%A% leaves the
                // process environment unchanged.
                throw new Exception( "The environment variables contain circular references and cannot be evaluated." );
            }

            // Every key in allVars appears here exactly once, with each variable listed after
            // every remaining variable it references.
            return expansionOrder;
        }

        /// <summary>Creates a predicate that identifies variables with no references.</summary>
        /// <remarks>
        /// Simple vars with no expansion are always evaluated first. Then this
        /// predicate is responsible for identifying the variables without
        /// references. By definition, a variable value that has no variable
        /// references is evaluated before one that refers to another variable.
        /// For value A that refers to value B, if the predicate encounters A
        /// it always evaluates to false, so variable B is evaluated before
        /// the predicate sees variable A again.
        /// </remarks>
        /// <param name="list">List of all variables and their unexpanded values.</param>
        /// <returns>Predicate that identifies environment variables with no references.</returns>
        private Predicate<Pair<string, ExpansionInfo>> IsPrimitive( IList<Pair<string, ExpansionInfo>> list )
        {
            // The closure holds the live list, so each call checks only the variables that are
            // still unplaced at that moment.
            return
            delegate( Pair<string, ExpansionInfo> item )
            {
                // If a variable value has no expansion possibilities, it
                // can be evaluated, since the unexpanded form is equal to the
                // evaluated form and no further information is required.
                if ( !item.Second.IsExpandable )
                {
                    // Plain strings never wait for other variables, even if their text contains
                    // %name%.
                    return true;
                }

                // Otherwise, check the rest of the variables for each %variable%
                // reference. If the reference is found, this variable cannot be evaluated.
                foreach ( Pair<string, ExpansionInfo> vari in list )
                {
                    // The match ignores case, as Windows variable names do. A reference to a name
                    // that is not in the registry never blocks, so %TEMP2% with no TEMP2 entry is
                    // treated as primitive.
                    if ( item.Second.UnexpandedForm.IndexOf( $"%{vari.First}%", StringComparison.OrdinalIgnoreCase ) != - 1 )
                    {
                        // A single reference to a variable that has not yet been placed is enough
                        // to defer this one.
                        return false;
                    }
                }

                // If all variable references were not found, the variable can be evaluated.
                return true;
            };
        }

        // Reads the environment variables from a set of registry locations.
        private IDictionary<string, ExpansionInfo> ReadEnvironmentVariables( EnvironmentRegistry registryArea )
        {
            // We need a temporary dictionary for the caller to combine with other results
            // so there's one set of variables in the block. Using IDictionary promises that the
            // caller will only add and index into the retured stuff.
            IDictionary<string, ExpansionInfo> results = new Dictionary<string, ExpansionInfo>();

            // NOTE: The Using statement disposes the registry key properly.
            using ( RegistryKey environKey = OpenEnvironmentKey( registryArea ) )
            {
                // OpenSubKey returns null when the key is missing, for example when there is no
                // volatile environment, and that area then contributes nothing.
                if ( environKey != null )
                {
                    // Loop through all of the area name-value pairs, capturing their
                    // values and whether or not they have parameters.
                    foreach ( String varName in environKey.GetValueNames() )
                    {
                        // The empty name is the key's default value, which is not an environment
                        // variable.
                        if ( varName != "" )
                        {
                            // DoNotExpandEnvironmentNames keeps %name% intact, so expansion can
                            // follow the dependency order instead of using the registry's own
                            // values.
                            string varValue = environKey.GetValue( varName, "", RegistryValueOptions.DoNotExpandEnvironmentNames ) as string;
                            // Within one area a repeated name simply overwrites the earlier entry;
                            // the value kind decides later whether the value is expanded.
                            results[ varName ] = new ExpansionInfo( varValue, environKey.GetValueKind( varName ) == RegistryValueKind.ExpandString );
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>Returns the registry key corresponding to the supplied param.</summary>
        /// <param name="registryArea">Enumerated index value corresponding to registry area of interest.</param>
        /// <returns>The RegistryKey to the location, or null if not present.</returns>
        /// <exception cref="ArgumentOutOfRangeException">The enum value was invalid.</exception>
        private RegistryKey OpenEnvironmentKey( EnvironmentRegistry registryArea )
        {
            switch ( registryArea )
            {
                case EnvironmentRegistry.System:
                    // Opened read-only, so no write access to HKLM is needed.
                    return Registry.LocalMachine.OpenSubKey( @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment" );

                case EnvironmentRegistry.User:
                    return Registry.CurrentUser.OpenSubKey( "Environment" );

                case EnvironmentRegistry.Volatile:
                    // Per-session values; these take precedence because this area is read last.
                    return Registry.CurrentUser.OpenSubKey( "Volatile Environment" );

                default:
                    // Reached only if an undefined enum value is cast in.
                    throw new ArgumentOutOfRangeException( nameof( registryArea ), registryArea, "Enum value was out of legal range." );
            }
        }
    }
}
