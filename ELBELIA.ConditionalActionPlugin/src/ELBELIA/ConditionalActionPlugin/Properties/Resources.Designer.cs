namespace ELBELIA.ConditionalActionPlugin.Properties
{
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    public class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources()
        {
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("ELBELIA.ConditionalActionPlugin.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        public static string _0__does_not_have_an_actuator_named___1___that_the_conditional_action___2___requires
        {
            get
            {
                return ResourceManager.GetString("_0__does_not_have_an_actuator_named___1___that_the_conditional_action" +
                        "___2___requires", resourceCulture);
            }
        }
        
        public static string _if_
        {
            get
            {
                return ResourceManager.GetString("_if_", resourceCulture);
            }
        }
        
        public static string _then_
        {
            get
            {
                return ResourceManager.GetString("_then_", resourceCulture);
            }
        }
        
        public static string _when_
        {
            get
            {
                return ResourceManager.GetString("_when_", resourceCulture);
            }
        }
        
        public static string Actions
        {
            get
            {
                return ResourceManager.GetString("Actions", resourceCulture);
            }
        }
        
        public static string ActionType
        {
            get
            {
                return ResourceManager.GetString("ActionType", resourceCulture);
            }
        }
        
        public static string Active
        {
            get
            {
                return ResourceManager.GetString("Active", resourceCulture);
            }
        }
        
        public static string Actuate
        {
            get
            {
                return ResourceManager.GetString("Actuate", resourceCulture);
            }
        }
        
        public static string Actuation_Type
        {
            get
            {
                return ResourceManager.GetString("Actuation_Type", resourceCulture);
            }
        }
        
        public static string Actuator
        {
            get
            {
                return ResourceManager.GetString("Actuator", resourceCulture);
            }
        }
        
        public static string ActuatorMustBeAssignedError
        {
            get
            {
                return ResourceManager.GetString("ActuatorMustBeAssignedError", resourceCulture);
            }
        }
        
        public static string Close
        {
            get
            {
                return ResourceManager.GetString("Close", resourceCulture);
            }
        }
        
        public static string Conditional_Action___0___cannot_be_initialized_without_an_attached_device
        {
            get
            {
                return ResourceManager.GetString("Conditional_Action___0___cannot_be_initialized_without_an_attached_devic" +
                        "e", resourceCulture);
            }
        }
        
        public static string Conditional_action___0___cannot_use_flush_variable_if_the_evaluation_point_is_not_during_a_cycle
        {
            get
            {
                return ResourceManager.GetString("Conditional_action___0___cannot_use_flush_variable_if_the_evaluation_poi" +
                        "nt_is_not_during_a_cycle", resourceCulture);
            }
        }
        
        public static string Conditional_action___0___has_an_invalid_condition_variable___1___for_evaluation_point__2_
        {
            get
            {
                return ResourceManager.GetString("Conditional_action___0___has_an_invalid_condition_variable___1___for_eva" +
                        "luation_point__2_", resourceCulture);
            }
        }
        
        public static string Conditional_action___0___must_be_used_with_a_GrainGage_device
        {
            get
            {
                return ResourceManager.GetString("Conditional_action___0___must_be_used_with_a_GrainGage_device", resourceCulture);
            }
        }
        
        public static string Conditional_action___0___must_be_used_with_a_GrainGage_device__Invalid_condition_variable___1_
        {
            get
            {
                return ResourceManager.GetString("Conditional_action___0___must_be_used_with_a_GrainGage_device__Invalid_c" +
                        "ondition_variable___1_", resourceCulture);
            }
        }
        
        public static string Conditional_Action_Plugin
        {
            get
            {
                return ResourceManager.GetString("Conditional_Action_Plugin", resourceCulture);
            }
        }
        
        public static string Conditional_Actions
        {
            get
            {
                return ResourceManager.GetString("Conditional_Actions", resourceCulture);
            }
        }
        
        public static string ConditionalAction_Execute_Conditional_action___0___failed_because_actuation_of___1___did_not_complete
        {
            get
            {
                return ResourceManager.GetString("ConditionalAction_Execute_Conditional_action___0___failed_because_actu" +
                        "ation_of___1___did_not_complete", resourceCulture);
            }
        }
        
        public static string ConditionalActionNameRequired
        {
            get
            {
                return ResourceManager.GetString("ConditionalActionNameRequired", resourceCulture);
            }
        }
        
        public static string ConditionNo
        {
            get
            {
                return ResourceManager.GetString("ConditionNo", resourceCulture);
            }
        }
        
        public static string Conditions
        {
            get
            {
                return ResourceManager.GetString("Conditions", resourceCulture);
            }
        }
        
        public static string ConditionYes
        {
            get
            {
                return ResourceManager.GetString("ConditionYes", resourceCulture);
            }
        }
        
        public static string Copy
        {
            get
            {
                return ResourceManager.GetString("Copy", resourceCulture);
            }
        }
        
        public static string Create_a_Conditional_Action
        {
            get
            {
                return ResourceManager.GetString("Create_a_Conditional_Action", resourceCulture);
            }
        }
        
        public static string Cycle
        {
            get
            {
                return ResourceManager.GetString("Cycle", resourceCulture);
            }
        }
        
        public static string Cycle_completed
        {
            get
            {
                return ResourceManager.GetString("Cycle_completed", resourceCulture);
            }
        }
        
        public static string Cycle_Count
        {
            get
            {
                return ResourceManager.GetString("Cycle_Count", resourceCulture);
            }
        }
        
        public static string Cycle_is_completing
        {
            get
            {
                return ResourceManager.GetString("Cycle_is_completing", resourceCulture);
            }
        }
        
        public static string Cycle_is_starting
        {
            get
            {
                return ResourceManager.GetString("Cycle_is_starting", resourceCulture);
            }
        }
        
        public static string CycleCountNumberError
        {
            get
            {
                return ResourceManager.GetString("CycleCountNumberError", resourceCulture);
            }
        }
        
        public static string Delay
        {
            get
            {
                return ResourceManager.GetString("Delay", resourceCulture);
            }
        }
        
        public static string DuplicateNameError
        {
            get
            {
                return ResourceManager.GetString("DuplicateNameError", resourceCulture);
            }
        }
        
        public static string EvaluationPoint
        {
            get
            {
                return ResourceManager.GetString("EvaluationPoint", resourceCulture);
            }
        }
        
        public static string Failed_to_Copy
        {
            get
            {
                return ResourceManager.GetString("Failed_to_Copy", resourceCulture);
            }
        }
        
        public static string Failed_to_copy__0_
        {
            get
            {
                return ResourceManager.GetString("Failed_to_copy__0_", resourceCulture);
            }
        }
        
        public static string Failed_to_create_conditional_statement
        {
            get
            {
                return ResourceManager.GetString("Failed_to_create_conditional_statement", resourceCulture);
            }
        }
        
        public static string Failed_to_find_script___0___required_for_conditional_action___1__
        {
            get
            {
                return ResourceManager.GetString("Failed_to_find_script___0___required_for_conditional_action___1__", resourceCulture);
            }
        }
        
        public static string FailedToFindMatchingActuatorFormat
        {
            get
            {
                return ResourceManager.GetString("FailedToFindMatchingActuatorFormat", resourceCulture);
            }
        }
        
        public static string FailedToLoadConditionFile_0_1_
        {
            get
            {
                return ResourceManager.GetString("FailedToLoadConditionFile_0_1_", resourceCulture);
            }
        }
        
        public static string File_Load_Error
        {
            get
            {
                return ResourceManager.GetString("File_Load_Error", resourceCulture);
            }
        }
        
        public static string InvalidBooleanValue
        {
            get
            {
                return ResourceManager.GetString("InvalidBooleanValue", resourceCulture);
            }
        }
        
        public static string InvalidCharError
        {
            get
            {
                return ResourceManager.GetString("InvalidCharError", resourceCulture);
            }
        }
        
        public static string InvalidDoubleConditionValue
        {
            get
            {
                return ResourceManager.GetString("InvalidDoubleConditionValue", resourceCulture);
            }
        }
        
        public static string InvalidEvaluationPointForConditions
        {
            get
            {
                return ResourceManager.GetString("InvalidEvaluationPointForConditions", resourceCulture);
            }
        }
        
        public static string InvalidValueForVariableFormat
        {
            get
            {
                return ResourceManager.GetString("InvalidValueForVariableFormat", resourceCulture);
            }
        }
        
        public static string Is_Flush_Cycle
        {
            get
            {
                return ResourceManager.GetString("Is_Flush_Cycle", resourceCulture);
            }
        }
        
        public static string Logic
        {
            get
            {
                return ResourceManager.GetString("Logic", resourceCulture);
            }
        }
        
        public static string MakeSureActuatorTypeIsNotNone
        {
            get
            {
                return ResourceManager.GetString("MakeSureActuatorTypeIsNotNone", resourceCulture);
            }
        }
        
        public static string MissingScriptsErrorMessage
        {
            get
            {
                return ResourceManager.GetString("MissingScriptsErrorMessage", resourceCulture);
            }
        }
        
        public static string Moisture
        {
            get
            {
                return ResourceManager.GetString("Moisture", resourceCulture);
            }
        }
        
        public static string Name
        {
            get
            {
                return ResourceManager.GetString("Name", resourceCulture);
            }
        }
        
        public static string NoExistingActions2
        {
            get
            {
                return ResourceManager.GetString("NoExistingActions2", resourceCulture);
            }
        }
        
        public static string NoExistingConditionalActions1
        {
            get
            {
                return ResourceManager.GetString("NoExistingConditionalActions1", resourceCulture);
            }
        }
        
        public static string On_ENTER_press
        {
            get
            {
                return ResourceManager.GetString("On_ENTER_press", resourceCulture);
            }
        }
        
        public static string Open
        {
            get
            {
                return ResourceManager.GetString("Open", resourceCulture);
            }
        }
        
        public static string Operator
        {
            get
            {
                return ResourceManager.GetString("Operator", resourceCulture);
            }
        }
        
        public static string Plot_completed
        {
            get
            {
                return ResourceManager.GetString("Plot_completed", resourceCulture);
            }
        }
        
        public static string Plot_is_completing
        {
            get
            {
                return ResourceManager.GetString("Plot_is_completing", resourceCulture);
            }
        }
        
        public static string Plot_is_starting
        {
            get
            {
                return ResourceManager.GetString("Plot_is_starting", resourceCulture);
            }
        }
        
        public static string Run_Script
        {
            get
            {
                return ResourceManager.GetString("Run_Script", resourceCulture);
            }
        }
        
        public static string Script_Name
        {
            get
            {
                return ResourceManager.GetString("Script_Name", resourceCulture);
            }
        }
        
        public static string Test_Weight
        {
            get
            {
                return ResourceManager.GetString("Test_Weight", resourceCulture);
            }
        }
        
        public static string Time__ms_
        {
            get
            {
                return ResourceManager.GetString("Time__ms_", resourceCulture);
            }
        }
        
        public static string Value
        {
            get
            {
                return ResourceManager.GetString("Value", resourceCulture);
            }
        }
        
        public static string Variable
        {
            get
            {
                return ResourceManager.GetString("Variable", resourceCulture);
            }
        }
        
        public static string Weight
        {
            get
            {
                return ResourceManager.GetString("Weight", resourceCulture);
            }
        }
    }
}
