/*
 * Object model that XmlSerializer turns into the unit report XML. The root holds a category with
 * its products, a station with its properties, the operator and one top-level test run, plus mode,
 * start and end times and an attachments flag. TestRun nests further runs, properties and results
 * in one ordered list. Value types carry a name, a grade and their text content, and ValueString
 * and ValueInteger also carry lsl and usl attributes.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace BlackBox.Core.SigmaSure
{
    /// <summary>
    /// Root of the unit report written at the end of a test cycle.
    /// </summary>
    public class UnitReport
    {
        public Category Category;
        public Station Station;
        public Property Property;
        public Operator Operator;
        public TestRun TestRun;

        [XmlAttribute]
        public string mode;
        [XmlAttribute]
        public string starttime;
        [XmlAttribute]
        public string endtime;
        [XmlAttribute]
        public bool attachments;
        /// <summary>
        /// XmlSerializer writes the attachments attribute only while this is true, so setting
        /// attachments alone leaves it out.
        /// </summary>
        [XmlIgnore]
        public bool attachmentsSpecified;
    }

    public class TestRun
    {
        /// <summary>
        /// Each entry is written as the element named for its runtime type, in list order. An entry
        /// of any other type makes serialization fail.
        /// </summary>
        [XmlElement("Property", typeof(Property))]
        [XmlElement("Result", typeof(Result))]
        [XmlElement("TestRun", typeof(TestRun))]
        public List<object> Items;

        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public string starttime;
        [XmlAttribute]
        public string endtime;
        [XmlAttribute]
        public string grade;
    }

    public class Property
    {
        [XmlElement("ValueString", typeof(ValueString))]
        [XmlElement("ValueInteger", typeof(ValueInteger))]
        [XmlElement("ValueAttachment", typeof(ValueAttachment))]
        public List<object> Items;
    }

    public class Result
    {
        [XmlElement("ValueString", typeof(ValueString))]
        [XmlElement("ValueInteger", typeof(ValueInteger))]
        [XmlElement("ValueBoolean", typeof(ValueBoolean))]
        public List<object> Items;
    }

    public class Category
    {
        [XmlElement("Product", typeof(Product))]
        public List<object> Items;

        [XmlAttribute]
        public string name;
    }

    public class Station
    {
        [XmlElement("Property")]
        public Property Item;

        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public string guid;
    }

    public class Operator
    {
        [XmlAttribute]
        public string name;
    }

    public class Product
    {
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public string partno;
        [XmlAttribute]
        public string serialno;
    }

    public class ValueString
    {
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public string lsl;
        [XmlAttribute]
        public string usl;
        [XmlAttribute]
        public string grade;
        /// <summary>
        /// Value becomes the element's text, and the fields above become its attributes.
        /// </summary>
        [XmlText]
        public string Value;
    }

    public class ValueInteger
    {
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public string lsl;
        [XmlAttribute]
        public string usl;
        [XmlAttribute]
        public string grade;
        /// <summary>
        /// The value is a string, written as given, with no check that it holds an integer.
        /// </summary>
        [XmlText]
        public string Value;
    }

    public class ValueBoolean
    {
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public string grade;
        /// <summary>
        /// Written as the text true or false.
        /// </summary>
        [XmlText]
        public bool Value;
    }

    public class ValueAttachment
    {
        [XmlAttribute]
        public string name;
        [XmlAttribute]
        public string fqn;
        [XmlAttribute]
        public string type;
    }
}
