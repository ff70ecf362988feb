using System;
using System.Collections.Generic;

namespace C2C3AddonConverter
{
    /// <summary>
    /// Holds the shapes that are serialized into the add-on's ACE JSON: categories of conditions,
    /// actions and expressions.
    /// </summary>
    public class JsonDataTypes
    {
        /// <summary>
        /// This is all of the pre-requerits to generate the addon Json in the form Construct 3 wants it
        /// </summary>
        public JsonDataTypes()
        {
        }

        /// <summary>
        /// This is a single category holding the lists of conditions, actions and expressions.
        /// </summary>
        public class C3Category
        {
            /// <summary>
            /// This is the conditions list
            /// </summary>
            public List<Condition> conditions = new List<Condition>();
            /// <summary>
            /// This is the actions list
            /// </summary>
            public List<Action> actions = new List<Action>();
            /// <summary>
            /// This is the expressions list
            /// </summary>
            public List<Expression> expressions = new List<Expression>();
        }

        /// <summary>
        /// This is a category of the Json, holding conditions, actions and expressions.
        /// </summary>
        public class Category
        {
            /// <summary>
            /// This is the conditions in a Category.
            /// </summary>
            public Condition[] conditions;
            /// <summary>
            /// This is the actions in a Category.
            /// </summary>
            public Action[] actions;
            /// <summary>
            /// This is the expressions in a category.
            /// </summary>
            public Expression[] expressions;
        }
        /// <summary>
        /// This is a parameter of an action, condition or expression.
        /// </summary>
        public class Parameter
        {
            /// <summary>
            /// ID of the parameter "Index" I know this seems plural, but it is how it is save.
            /// Not our definitions to change.
            /// </summary>
            public string Index;
        }
        /// <summary>
        /// This is the overall record style
        /// </summary>
        public class Common
        {
            /// <summary>
            /// Kind of like a pseudo ID, Used almost as in internal code to allow versions to find the
            /// proper action/condition/expression.
            /// </summary>
            public int c2id;
            /// <summary>
            /// Not sure what this is used for, but it is required so put something in it like the name
            /// (scriptName is typically a better idea)
            /// </summary>
            public string id;
            /// <summary>
            /// This is the client side script name of which the call will be executed in the construct3 code.
            /// i.e. "GetRandomInt"
            /// </summary>
            public string scriptName;
            /// <summary>
            /// This indicates if this should be depreciated, but that never happens
            /// </summary>
            public string isDeprecated;
            /// <summary>
            /// This is the parameters to the call
            /// </summary>
            [System.Runtime.Serialization.DataMember(EmitDefaultValue = false)]
            public Parameter[] @params;
        }

        /// <summary>
        /// This holds all the information on a given condition
        /// </summary>
        public class Condition : Common
        {
            /// <summary>
            /// This indicates which events should be a trigger vs a condition.
            /// Note: C3 requires the name to start with "On" i.e. OnSomethingHappend
            /// </summary>
            public string isTrigger;
            /// <summary>
            /// This is not really used any more, but this used to indicate that a 
            /// trigger was also not considered a true trigger.
            /// </summary>
            public string isFakeTrigger;
            /// <summary>
            /// This function can be performed without a trigger's owner. For example,
            /// when including the System "On start of layout" event, it fires when the layout starts;
            /// it's only been included once and can't be tied to an object. 
            /// Similarly the System "Compare variable" condition does not need to act on a specific instance.
            /// </summary>
            public string isStatic;
            /// <summary>
            /// This indicates if the condition is a loop, we will ignore it as it was normally in C2
            /// producing while loops.  This will likely not be required for C3 as the calls
            /// will just be stub calls.  Yes this used to work, it can in C3 now as well.
            /// </summary>
            public string isLooping;
            /// <summary>
            /// This indicates if the logic of the condition can be changed.  
            /// This applies to all conditions, but is used on things like the
            /// System's "for each X" and "repeat" loops, and can be disabled
            /// if a condition must always have the same logic, such as "on collision
            /// with another object".
            /// </summary>
            public string isInvertible;
            /// <summary>
            /// This conditions can appear on a trigger that has multiple triggers on
            /// a single event, that is that the call has multiple ways to call it.
            /// </summary>
            public string isCompatibleWithTriggers;
        }

        /// <summary>
        /// This holds all the information on a given action
        /// </summary>
        public class Action : Common
        {
        }

        /// <summary>
        /// This holds all the information on a given expression
        /// </summary>
        public class Expression : Common
        {
            /// <summary>
            /// This is the name of the expression.
            /// </summary>
            public string expressionName;
            /// <summary>
            /// Not sure this is used
            /// </summary>
            public string returnType;
            /// <summary>
            /// Not sure this is used
            /// </summary>
            public string isVariadicParameters;
        }
        /// <summary>
        /// This is the Top node for the Json.
        /// </summary>
        public class Top
        {
            /// <summary>
            /// This is the simple json main item, it holds the categories.
            /// Note: an array of categories is supported.
            /// </summary>
            public Category[] categories;
        }
    }
}
