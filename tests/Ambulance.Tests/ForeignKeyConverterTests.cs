using System;
using System.Reflection;
using Ambulance.BaseClasses;
using Xunit;

namespace Ambulance.Tests
{
    public class ForeignKeyConverterTests
    {
        /// <summary>GetValueFromKey itself loads WPF for its message box, so the getter it calls is read directly.</summary>
        [Fact]
        public void TypedConverterReadsValueTypeProperty()
        {
            var converter = new TypedForeignKeyConverter<Doctor>("Code");
            var getter = (Func<Doctor, object>)typeof(TypedForeignKeyConverter<Doctor>).GetField("_getValueFromKey", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(converter);

            Assert.Equal("Value.Code", converter.ValuePath);
            Assert.Equal(11, getter(new Doctor { Code = 11 }));
        }
    }
}
