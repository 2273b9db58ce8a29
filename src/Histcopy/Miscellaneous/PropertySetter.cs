/*
 * Fills properties of a target object from command-line arguments via reflection. Properties are
 * first registered as required positional arguments, in order, or as options with a short and a
 * derived long name; Set then walks the arguments, giving the value that follows an option name to
 * that option and handing other arguments to the required setters in registration order.
 */
using System.Reflection;
using System.Text;

namespace Histcopy.Miscellaneous;

/// <summary>
/// クラスのプロパティへの値の設定を簡単にする。
/// </summary>
internal class PropertySetter {
    private readonly object _target;
    private readonly Type _type;
    /// <summary>
    /// Setters in registration order; Set consumes them first in, first out.
    /// </summary>
    private readonly List<Action<string>> _requiredArguments;
    public readonly List<Option> OptionList;
    /// <summary>
    /// Keys are upper-cased short and long names that map to the same option, which makes lookup
    /// case-insensitive; a repeated name makes Add throw.
    /// </summary>
    private readonly Dictionary<string, Option> _optionDictionary;

    /// <summary>
    /// <paramref name="target"/>のプロパティへの値の設定を簡単にする。<paramref name="target"/>はクラスの実体である。
    /// </summary>
    /// <param name="target"></param>
    public PropertySetter(object target) {
        this._target          = target;
        this._type            = target.GetType();
        this._requiredArguments = [];
        this.OptionList       = [];
        this._optionDictionary = [];
    }

    /// <summary>
    /// 文字列に設定できるプロパティを必須引数のリストに追加する。
    /// </summary>
    /// <param name="propertyName"></param>
    /// <exception cref="Exception"></exception>
    public void Add(string propertyName) {
        var property = this._type.GetProperty(propertyName) ?? throw new Exception();
        this._requiredArguments.Add(this.CreateSetter(property));
    }

    /// <summary>
    /// 文字列に設定できるプロパティをオプションリストに追加する。
    /// </summary>
    /// <param name="shortName"></param>
    /// <param name="propertyName"></param>
    /// <exception cref="Exception"></exception>
    public void Add(string shortName, string propertyName) {
        // Each ASCII capital becomes a hyphen plus its lowercase form, so DateFormat becomes
        // -date-format.
        var longNameBuilder = new StringBuilder();
        foreach (var c in propertyName) {
            if (c is >= 'A' and <= 'Z') {
                longNameBuilder.Append('-').Append(char.ToLower(c));
            } else {
                longNameBuilder.Append(c);
            }
        }

        var longName = longNameBuilder.ToString();
        var property = this._type.GetProperty(propertyName) ?? throw new Exception();
        // The property's current value becomes the default shown for the option, so it must not be
        // null at registration.
        var defaultValue = property.GetValue(this._target) ?? throw new Exception();
        var setter = this.CreateSetter(property);
        var option = new Option(shortName, longName, defaultValue, setter);
        this.OptionList.Add(option);
        this._optionDictionary.Add(shortName.ToUpper(), option);
        this._optionDictionary.Add(longName.ToUpper(), option);
    }

    /// <summary>
    /// Only string, int and double are supported; parsing happens when the setter runs, so bad
    /// numbers throw from Set rather than here.
    /// </summary>
    private Action<string> CreateSetter(PropertyInfo property) {
        var type = property.PropertyType;
        if (type == typeof(string)) {
            return text => property.SetValue(this._target, text);
        } else if (type == typeof(int)) {
            return text => property.SetValue(this._target, int.Parse(text));
        } else if (type == typeof(double)) {
            return text => property.SetValue(this._target, double.Parse(text));
        } else {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// プロパティに値をセットする。
    /// </summary>
    /// <param name="arguments"></param>
    /// <exception cref="Exception"></exception>
    public void Set(IEnumerable<string> arguments) {
        // A fresh queue per call, so the registered list stays intact for later calls.
        var requiredArguments = new Queue<Action<string>>(this._requiredArguments);
        Option? option = null;
        foreach (var argument in arguments) {
            if (argument.Contains('"'))
                throw new DoubleQuotationMarkContainsException(argument);

            // A pending option takes this argument as its value even if it matches an option name.
            if (option is not null) {
                option.Setter(argument);
                option = null;
            } else if (!this._optionDictionary.TryGetValue(argument.ToUpper(), out option)) {
                requiredArguments.Dequeue()(argument);
            }
        }

        // 引数が足りないときの例外
        if (requiredArguments.Count > 0 || option is not null)
            throw new Exception();
    }
}

/// <summary>
/// オプションを表現するクラス。属性を表現するであって、間違えて属性値とみなされるような値を直接保持しない。
/// </summary>
/// <param name="ShortName"></param>
/// <param name="LongName"></param>
/// <param name="DefaultValue"></param>
/// <param name="Setter"></param>
internal class Option(string? shortName, string longName, object? defaultValue, Action<string> setter) {
    public readonly string? ShortName      = shortName;
    public readonly string LongName        = longName;
    /// <summary>
    /// Holds the property's value as it was at registration, before Set ran.
    /// </summary>
    public readonly object? DefaultValue   = defaultValue;
    public readonly Action<string> Setter  = setter;
}

internal class DoubleQuotationMarkContainsException(string argument) : Exception {
    /// <summary>
    /// The argument that contained a double quotation mark and stopped Set.
    /// </summary>
    public readonly string Argument = argument;
}
