/*
 * Parses If/ElseIf/Else/EndIf script text into a list of branches and then runs one chosen branch;
 * each branch holds parsed commands whose operands are expression trees. Parse splits the text
 * into lines and strips comments. It handles the block keywords itself and hands every other line
 * to ParseCommand, whose regexes pull out addresses and expression text for ExpressionParser. At
 * run time the caller calls SelectBranch, then passes the index it returns to ExecuteBranchAsync,
 * and both reach the device only through the ScriptContext callbacks. Values cross between script
 * and device as strings, converted by ScriptValue.FromRaw on reads and ScriptValue.ToWriteString
 * on writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Communications_tool
{
    /// <summary>
    /// Holds no state of its own: parsing is static, and SelectBranch and ExecuteBranchAsync work
    /// only on the program and context passed to them, so one instance can run any number of
    /// scripts.
    /// </summary>
    internal sealed class HmiScriptEngine
    {
        /// <summary>
        /// Returns the raw text at a device address such as In[3]; the engine turns it into a value
        /// with ScriptValue.FromRaw, so null reads as 0 and ON, TRUE, OFF and FALSE read as
        /// booleans.
        /// </summary>
        public delegate string ReadAddressHandler(string address);

        /// <summary>
        /// Receives the address as written in the script, and either the text from
        /// ScriptValue.ToWriteString or, for a pulse, a literal ON or OFF.
        /// </summary>
        public delegate void WriteAddressHandler(string address, string value);

        /// <summary>
        /// Bundles the two callbacks that every expression evaluation and every command goes
        /// through; the engine touches device state in no other way.
        /// </summary>
        public sealed class ScriptContext
        {
            public ScriptContext(ReadAddressHandler readAddress, WriteAddressHandler writeAddress)
            {
                ReadAddress = readAddress;
                WriteAddress = writeAddress;
            }

            public ReadAddressHandler ReadAddress { get; }
            public WriteAddressHandler WriteAddress { get; }
        }

        /// <summary>
        /// LineNumber is 0 while the error comes from ExpressionParser, which knows nothing of
        /// script lines; ParseExpression(text, lineNumber) rethrows it with the script line filled
        /// in.
        /// </summary>
        public sealed class ScriptParseException : Exception
        {
            public ScriptParseException(string message, int lineNumber)
                : base(message)
            {
                LineNumber = lineNumber;
            }

            public int LineNumber { get; }
        }

        /// <summary>
        /// Branches stay in script order, which SelectBranch relies on to pick the first one that
        /// applies.
        /// </summary>
        public sealed class ScriptProgram
        {
            public ScriptProgram(List<Branch> branches)
            {
                Branches = branches;
            }

            public List<Branch> Branches { get; }
        }

        /// <summary>
        /// Name is If, ElseIf or Else; Condition is null only for Else, which SelectBranch always
        /// takes. Parse fills Commands after construction, in script order.
        /// </summary>
        public sealed class Branch
        {
            public Branch(string name, int lineNumber, Expr? condition)
            {
                Name = name;
                LineNumber = lineNumber;
                Condition = condition;
            }

            public string Name { get; }
            public int LineNumber { get; }
            public Expr? Condition { get; }
            public List<Command> Commands { get; } = new List<Command>();
        }

        /// <summary>
        /// LineNumber records the script line the command came from; execution does not read it.
        /// </summary>
        public abstract class Command
        {
            protected Command(int lineNumber)
            {
                LineNumber = lineNumber;
            }

            public int LineNumber { get; }
        }

        /// <summary>
        /// Seconds is evaluated when the delay runs, not when it is parsed, so an address in it
        /// reads the device at that moment.
        /// </summary>
        public sealed class DelayCommand : Command
        {
            public DelayCommand(int lineNumber, Expr seconds) : base(lineNumber) => Seconds = seconds;
            public Expr Seconds { get; }
        }

        /// <summary>
        /// The timeout is evaluated once when the wait starts, while Condition is evaluated again
        /// on every poll.
        /// </summary>
        public sealed class WaitCommand : Command
        {
            public WaitCommand(int lineNumber, Expr condition, Expr timeoutSeconds) : base(lineNumber)
            {
                Condition = condition;
                TimeoutSeconds = timeoutSeconds;
            }

            public Expr Condition { get; }
            public Expr TimeoutSeconds { get; }
        }

        /// <summary>
        /// ParseCommand limits Address to a single In or Out point, because the pulse toggles it
        /// between ON and OFF.
        /// </summary>
        public sealed class PulseCommand : Command
        {
            public PulseCommand(int lineNumber, string address, Expr durationSeconds) : base(lineNumber)
            {
                Address = address;
                DurationSeconds = durationSeconds;
            }

            public string Address { get; }
            public Expr DurationSeconds { get; }
        }

        /// <summary>
        /// Address may be a single point or a range such as OutB[0:7], and it is passed to
        /// WriteAddress exactly as written.
        /// </summary>
        public sealed class AssignCommand : Command
        {
            public AssignCommand(int lineNumber, string address, Expr value) : base(lineNumber)
            {
                Address = address;
                Value = value;
            }

            public string Address { get; }
            public Expr Value { get; }
        }

        /// <summary>
        /// Trees are fixed after parsing but evaluated afresh on every call, so address reads
        /// reflect the device state at the time of evaluation.
        /// </summary>
        public abstract class Expr
        {
            public abstract ScriptValue Evaluate(ScriptContext context);
        }

        private sealed class LiteralExpr : Expr
        {
            private readonly ScriptValue _value;
            public LiteralExpr(ScriptValue value) => _value = value;
            public override ScriptValue Evaluate(ScriptContext context) => _value;
        }

        /// <summary>
        /// Holds the whole address token including its brackets, e.g. In[3].
        /// </summary>
        private sealed class AddressExpr : Expr
        {
            private readonly string _address;
            public AddressExpr(string address) => _address = address;

            public override ScriptValue Evaluate(ScriptContext context) =>
                ScriptValue.FromRaw(context.ReadAddress(_address));
        }

        private sealed class UnaryExpr : Expr
        {
            private readonly string _op;
            private readonly Expr _right;

            public UnaryExpr(string op, Expr right)
            {
                _op = op;
                _right = right;
            }

            public override ScriptValue Evaluate(ScriptContext context)
            {
                var value = _right.Evaluate(context);
                // Not works on truthiness, so Not 5 is false and Not 0 is true; a unary '+' falls
                // through to the last return and yields the value unchanged, so a boolean stays a
                // boolean.
                if (string.Equals(_op, "Not", StringComparison.OrdinalIgnoreCase))
                    return ScriptValue.FromBool(!value.AsBool());
                // Negation always produces a number, so -ON gives -1.
                if (_op == "-")
                    return ScriptValue.FromNumber(-value.AsNumber());
                return value;
            }
        }

        private sealed class BinaryExpr : Expr
        {
            private readonly Expr _left;
            private readonly string _op;
            private readonly Expr _right;

            public BinaryExpr(Expr left, string op, Expr right)
            {
                _left = left;
                _op = op;
                _right = right;
            }

            public override ScriptValue Evaluate(ScriptContext context)
            {
                // And and Or short-circuit: when the left side already decides the result, the
                // right side is not evaluated and its addresses are not read.
                if (string.Equals(_op, "And", StringComparison.OrdinalIgnoreCase))
                    return ScriptValue.FromBool(_left.Evaluate(context).AsBool() && _right.Evaluate(context).AsBool());
                if (string.Equals(_op, "Or", StringComparison.OrdinalIgnoreCase))
                    return ScriptValue.FromBool(_left.Evaluate(context).AsBool() || _right.Evaluate(context).AsBool());

                // Every other operator evaluates both sides, left first.
                var left = _left.Evaluate(context);
                var right = _right.Evaluate(context);
                switch (_op)
                {
                    case "+":
                        return ScriptValue.FromNumber(left.AsNumber() + right.AsNumber());
                    case "-":
                        return ScriptValue.FromNumber(left.AsNumber() - right.AsNumber());
                    case "*":
                        return ScriptValue.FromNumber(left.AsNumber() * right.AsNumber());
                    case "/":
                        // Division by zero yields 0 rather than infinity, so 5 / 0 gives 0.
                        return ScriptValue.FromNumber(right.AsNumber() == 0 ? 0 : left.AsNumber() / right.AsNumber());
                    case "==":
                        return ScriptValue.FromBool(EqualsValue(left, right));
                    case "!=":
                    case "<>":
                        return ScriptValue.FromBool(!EqualsValue(left, right));
                    case ">":
                        return ScriptValue.FromBool(left.AsNumber() > right.AsNumber());
                    case "<":
                        return ScriptValue.FromBool(left.AsNumber() < right.AsNumber());
                    case ">=":
                        return ScriptValue.FromBool(left.AsNumber() >= right.AsNumber());
                    case "<=":
                        return ScriptValue.FromBool(left.AsNumber() <= right.AsNumber());
                    default:
                        return ScriptValue.FromNumber(0);
                }
            }

            /// <summary>
            /// If either side is boolean, both are compared by truthiness, so In[1] == ON holds for
            /// a read of 1 and also for a read of 2. Otherwise the numbers count as equal when they
            /// are within 0.000001 of each other.
            /// </summary>
            private static bool EqualsValue(ScriptValue left, ScriptValue right)
            {
                if (left.IsBoolLike || right.IsBoolLike)
                    return left.AsBool() == right.AsBool();
                return Math.Abs(left.AsNumber() - right.AsNumber()) < 0.000001;
            }
        }

        /// <summary>
        /// Carries a number plus a flag saying it came from a boolean; default(ScriptValue) is the
        /// number 0, which is false.
        /// </summary>
        public struct ScriptValue
        {
            private readonly bool _boolValue;
            private readonly double _numberValue;
            private readonly bool _isBoolLike;

            private ScriptValue(bool boolValue, double numberValue, bool isBoolLike)
            {
                _boolValue = boolValue;
                _numberValue = numberValue;
                _isBoolLike = isBoolLike;
            }

            public bool IsBoolLike => _isBoolLike;

            public static ScriptValue FromBool(bool value) => new ScriptValue(value, value ? 1 : 0, true);
            /// <summary>
            /// The 0.000001 tolerance matches AsBool and EqualsValue, so 0.0000001 counts as false.
            /// </summary>
            public static ScriptValue FromNumber(double value) => new ScriptValue(Math.Abs(value) > 0.000001, value, false);

            /// <summary>
            /// Tries ON/TRUE and OFF/FALSE case-insensitively, then an invariant-culture number,
            /// then the current culture's number format, and returns 0 for anything else, e.g.
            /// 'abc'.
            /// </summary>
            public static ScriptValue FromRaw(string? raw)
            {
                var text = (raw ?? "0").Trim();
                if (text.Equals("ON", StringComparison.OrdinalIgnoreCase) ||
                    text.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                {
                    return FromBool(true);
                }

                if (text.Equals("OFF", StringComparison.OrdinalIgnoreCase) ||
                    text.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                {
                    return FromBool(false);
                }

                // Invariant parsing comes first, so '1.5' reads as 1.5 whatever the machine's
                // culture; the second parse accepts the local format, such as a comma decimal.
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var invariantNumber))
                    return FromNumber(invariantNumber);
                if (double.TryParse(text, out var number))
                    return FromNumber(number);
                return FromNumber(0);
            }

            public bool AsBool() => _isBoolLike ? _boolValue : Math.Abs(_numberValue) > 0.000001;
            public double AsNumber() => _isBoolLike ? (_boolValue ? 1 : 0) : _numberValue;

            /// <summary>
            /// Booleans become ON or OFF, and numbers within 0.000001 of a whole value lose their
            /// fraction, so 3.0000001 is written as '3' while 2.5 stays '2.5'.
            /// </summary>
            public string ToWriteString()
            {
                if (_isBoolLike)
                    return _boolValue ? "ON" : "OFF";

                var rounded = Math.Round(_numberValue);
                if (Math.Abs(_numberValue - rounded) < 0.000001)
                    return ((long)rounded).ToString(CultureInfo.InvariantCulture);

                return _numberValue.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Tokenize appends a single End token after the real tokens, so Peek and Next always have
        /// a token to return.
        /// </summary>
        private enum TokenKind
        {
            End,
            Number,
            Identifier,
            Address,
            Operator,
            LParen,
            RParen
        }

        private sealed class Token
        {
            public Token(TokenKind kind, string text)
            {
                Kind = kind;
                Text = text;
            }

            public TokenKind Kind { get; }
            public string Text { get; }
        }

        /// <summary>
        /// A recursive-descent parser with one method per precedence level, lowest first: Or, And,
        /// equality, comparison, + and -, * and /, then unary. Each binary level loops, so
        /// operators of equal rank group to the left: 8 - 2 - 1 is (8 - 2) - 1 = 5.
        /// </summary>
        private sealed class ExpressionParser
        {
            private readonly List<Token> _tokens;
            /// <summary>
            /// Index of the next token; it can move past End because Next increments it before
            /// clamping.
            /// </summary>
            private int _pos;

            public ExpressionParser(string text)
            {
                _tokens = Tokenize(text);
            }

            public Expr ParseExpression()
            {
                return ParseOr();
            }

            /// <summary>
            /// Called after ParseExpression, so leftover text such as the second number in '1 2' is
            /// an error and is not silently ignored.
            /// </summary>
            public void ExpectEnd()
            {
                if (Peek().Kind != TokenKind.End)
                    throw new ScriptParseException($"Unexpected token '{Peek().Text}'.", 0);
            }

            private Expr ParseOr()
            {
                var left = ParseAnd();
                while (MatchIdentifier("Or"))
                    left = new BinaryExpr(left, "Or", ParseAnd());
                return left;
            }

            private Expr ParseAnd()
            {
                var left = ParseEquality();
                while (MatchIdentifier("And"))
                    left = new BinaryExpr(left, "And", ParseEquality());
                return left;
            }

            private Expr ParseEquality()
            {
                var left = ParseComparison();
                while (Peek().Kind == TokenKind.Operator &&
                       (Peek().Text == "==" || Peek().Text == "!=" || Peek().Text == "<>"))
                {
                    var op = Next().Text;
                    left = new BinaryExpr(left, op, ParseComparison());
                }

                return left;
            }

            private Expr ParseComparison()
            {
                var left = ParseTerm();
                while (Peek().Kind == TokenKind.Operator &&
                       (Peek().Text == ">" || Peek().Text == "<" || Peek().Text == ">=" || Peek().Text == "<="))
                {
                    var op = Next().Text;
                    left = new BinaryExpr(left, op, ParseTerm());
                }

                return left;
            }

            private Expr ParseTerm()
            {
                var left = ParseFactor();
                while (Peek().Kind == TokenKind.Operator && (Peek().Text == "+" || Peek().Text == "-"))
                {
                    var op = Next().Text;
                    left = new BinaryExpr(left, op, ParseFactor());
                }

                return left;
            }

            private Expr ParseFactor()
            {
                var left = ParseUnary();
                while (Peek().Kind == TokenKind.Operator && (Peek().Text == "*" || Peek().Text == "/"))
                {
                    var op = Next().Text;
                    left = new BinaryExpr(left, op, ParseUnary());
                }

                return left;
            }

            private Expr ParseUnary()
            {
                // Not binds tighter than any binary operator, so Not In[1] == ON parses as (Not
                // In[1]) == ON.
                if (MatchIdentifier("Not"))
                    return new UnaryExpr("Not", ParseUnary());
                if (Peek().Kind == TokenKind.Operator && (Peek().Text == "+" || Peek().Text == "-"))
                    return new UnaryExpr(Next().Text, ParseUnary());
                return ParsePrimary();
            }

            private Expr ParsePrimary()
            {
                var token = Next();
                if (token.Kind == TokenKind.Number)
                {
                    if (!double.TryParse(token.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                        throw new ScriptParseException($"Invalid number '{token.Text}'.", 0);
                    return new LiteralExpr(ScriptValue.FromNumber(value));
                }

                if (token.Kind == TokenKind.Address)
                    return new AddressExpr(token.Text);

                if (token.Kind == TokenKind.Identifier)
                {
                    if (token.Text.Equals("ON", StringComparison.OrdinalIgnoreCase) ||
                        token.Text.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                    {
                        return new LiteralExpr(ScriptValue.FromBool(true));
                    }

                    if (token.Text.Equals("OFF", StringComparison.OrdinalIgnoreCase) ||
                        token.Text.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                    {
                        return new LiteralExpr(ScriptValue.FromBool(false));
                    }

                    // ON, TRUE, OFF and FALSE are the only bare words allowed as values; And, Or
                    // and Not are consumed by MatchIdentifier elsewhere, so an Or at the very
                    // start of an expression ends up here.
                    throw new ScriptParseException($"Unknown identifier '{token.Text}'.", 0);
                }

                if (token.Kind == TokenKind.LParen)
                {
                    var expr = ParseExpression();
                    // Next consumes the token after the inner expression; reaching End instead of
                    // ')' also gives 'Missing )'.
                    if (Next().Kind != TokenKind.RParen)
                        throw new ScriptParseException("Missing ')'.", 0);
                    return expr;
                }

                // Also reached at End, e.g. for an empty expression or a trailing '+'.
                throw new ScriptParseException("Expected expression.", 0);
            }

            private bool MatchIdentifier(string text)
            {
                if (Peek().Kind == TokenKind.Identifier &&
                    Peek().Text.Equals(text, StringComparison.OrdinalIgnoreCase))
                {
                    _pos++;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Clamping to the last index means any read past the end keeps returning the End
            /// token.
            /// </summary>
            private Token Peek() => _tokens[Math.Min(_pos, _tokens.Count - 1)];
            private Token Next() => _tokens[Math.Min(_pos++, _tokens.Count - 1)];

            private static List<Token> Tokenize(string text)
            {
                var tokens = new List<Token>();
                var i = 0;
                while (i < (text ?? "").Length)
                {
                    var ch = text[i];
                    if (char.IsWhiteSpace(ch))
                    {
                        i++;
                        continue;
                    }

                    // A number may begin with a digit or with a dot followed by a digit, so '.5'
                    // is one token; it then takes every following digit and dot.
                    if (char.IsDigit(ch) || (ch == '.' && i + 1 < text.Length && char.IsDigit(text[i + 1])))
                    {
                        var start = i++;
                        while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.'))
                            i++;
                        tokens.Add(new Token(TokenKind.Number, text.Substring(start, i - start)));
                        continue;
                    }

                    // A word followed directly by '[' becomes one Address token spanning the
                    // brackets, e.g. OutB[0:7]. The text inside is not tokenized, so the callbacks
                    // receive it as written.
                    if (char.IsLetter(ch))
                    {
                        var start = i++;
                        while (i < text.Length && char.IsLetterOrDigit(text[i]))
                            i++;
                        var name = text.Substring(start, i - start);
                        if (i < text.Length && text[i] == '[')
                        {
                            var addrStart = i;
                            while (i < text.Length && text[i] != ']')
                                i++;
                            if (i < text.Length && text[i] == ']')
                            {
                                i++;
                                tokens.Add(new Token(TokenKind.Address, name + text.Substring(addrStart, i - addrStart)));
                                continue;
                            }
                        }

                        tokens.Add(new Token(TokenKind.Identifier, name));
                        continue;
                    }

                    if (ch == '(')
                    {
                        tokens.Add(new Token(TokenKind.LParen, "("));
                        i++;
                        continue;
                    }

                    if (ch == ')')
                    {
                        tokens.Add(new Token(TokenKind.RParen, ")"));
                        i++;
                        continue;
                    }

                    // Two-character operators are tried first so that '<=' is not read as '<'
                    // followed by '='. A lone '=' is not an operator, so ParseCommand must split
                    // assignments off before expression parsing.
                    var two = i + 1 < text.Length ? text.Substring(i, 2) : "";
                    if (new[] { "==", "!=", "<>", ">=", "<=" }.Contains(two))
                    {
                        tokens.Add(new Token(TokenKind.Operator, two));
                        i += 2;
                        continue;
                    }

                    if ("+-*/<>".IndexOf(ch) >= 0)
                    {
                        tokens.Add(new Token(TokenKind.Operator, ch.ToString()));
                        i++;
                        continue;
                    }

                    throw new ScriptParseException($"Unexpected character '{ch}'.", 0);
                }

                tokens.Add(new Token(TokenKind.End, ""));
                return tokens;
            }
        }

        public static ScriptProgram Parse(string code)
        {
            var branches = new List<Branch>();
            Branch? current = null;
            var sawIf = false;
            var sawEndIf = false;
            // Line endings are turned into '\n' first, so a '\r\n' pair or a lone '\r' counts as a
            // single line break and lineNumber matches the editor's lines.
            var lines = (code ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

            for (var i = 0; i < lines.Length; i++)
            {
                var lineNumber = i + 1;
                // Comments are removed before trimming, so a line that holds only a comment is
                // skipped like a blank one.
                var raw = StripComment(lines[i]).Trim();
                if (raw.Length == 0)
                    continue;

                // If is tested before the ordering checks below, so a second If gets one of these
                // two specific messages rather than the generic one.
                var ifMatch = Regex.Match(raw, @"^If\s+(.+)$", RegexOptions.IgnoreCase);
                if (ifMatch.Success)
                {
                    if (sawIf && !sawEndIf)
                        throw new ScriptParseException("Nested If is not supported in v1.", lineNumber);
                    if (sawEndIf)
                        throw new ScriptParseException("Only one top-level If block is supported.", lineNumber);

                    sawIf = true;
                    current = new Branch("If", lineNumber, ParseExpression(ifMatch.Groups[1].Value.Trim(), lineNumber));
                    branches.Add(current);
                    continue;
                }

                // Any other non-blank line that comes before the If, or after EndIf, is rejected
                // here.
                if (!sawIf)
                    throw new ScriptParseException("Script must start with If.", lineNumber);
                if (sawEndIf)
                    throw new ScriptParseException("Unexpected statement after EndIf.", lineNumber);

                var elseIfMatch = Regex.Match(raw, @"^ElseIf\s+(.+)$", RegexOptions.IgnoreCase);
                if (elseIfMatch.Success)
                {
                    current = new Branch("ElseIf", lineNumber,
                        ParseExpression(elseIfMatch.Groups[1].Value.Trim(), lineNumber));
                    branches.Add(current);
                    continue;
                }

                // Else and EndIf accept an optional trailing semicolon, while If and ElseIf treat
                // everything after the keyword as the condition.
                if (Regex.IsMatch(raw, @"^Else\s*;?$", RegexOptions.IgnoreCase))
                {
                    current = new Branch("Else", lineNumber, null);
                    branches.Add(current);
                    continue;
                }

                if (Regex.IsMatch(raw, @"^EndIf\s*;?$", RegexOptions.IgnoreCase))
                {
                    sawEndIf = true;
                    current = null;
                    continue;
                }

                if (current == null)
                    throw new ScriptParseException("Statement is outside a branch.", lineNumber);

                current.Commands.Add(ParseCommand(raw, lineNumber));
            }

            // Reached only when no line has content, because a non-blank line without a preceding
            // If already threw inside the loop.
            if (!sawIf)
                throw new ScriptParseException("Script must start with If.", 1);
            if (!sawEndIf)
                throw new ScriptParseException("Missing EndIf;.", Math.Max(1, lines.Length));

            return new ScriptProgram(branches);
        }

        /// <summary>
        /// Tests branches in order and returns the first one whose condition is true or that is an
        /// Else. For If false, ElseIf true, Else it returns 1, and conditions after the winner are
        /// not evaluated. startIndex lets a caller resume the search further down, and negative
        /// values count as 0. Returns -1 when nothing applies, which can only happen when there is
        /// no Else.
        /// </summary>
        public int SelectBranch(ScriptProgram program, ScriptContext context, int startIndex = 0)
        {
            for (var i = Math.Max(0, startIndex); i < program.Branches.Count; i++)
            {
                var branch = program.Branches[i];
                if (branch.Condition == null || branch.Condition.Evaluate(context).AsBool())
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Runs the commands one at a time, awaiting each. Cancellation is checked before every
        /// command and passed into each delay and poll, so a cancel surfaces as
        /// OperationCanceledException. An index of -1 or past the end does nothing, so the result
        /// of SelectBranch can be passed straight in.
        /// </summary>
        public async Task ExecuteBranchAsync(ScriptProgram program, int branchIndex, ScriptContext context,
            CancellationToken token)
        {
            if (branchIndex < 0 || branchIndex >= program.Branches.Count)
                return;

            foreach (var command in program.Branches[branchIndex].Commands)
            {
                token.ThrowIfCancellationRequested();
                switch (command)
                {
                    case DelayCommand delay:
                        // Negative durations are clamped to 0.
                        await Task.Delay(
                            TimeSpan.FromSeconds(Math.Max(0, delay.Seconds.Evaluate(context).AsNumber())),
                            token);
                        break;
                    case WaitCommand wait:
                        await WaitUntilAsync(wait, context, token);
                        break;
                    case PulseCommand pulse:
                        await ExecutePulseAsync(pulse, context, token);
                        break;
                    case AssignCommand assign:
                        var value = assign.Value.Evaluate(context);
                        context.WriteAddress(assign.Address, value.ToWriteString());
                        break;
                }
            }
        }

        private static Command ParseCommand(string line, int lineNumber)
        {
            // Pulse accepts only a single In or Out point; the duration inside T[...] may be any
            // expression.
            var pulse = Regex.Match(line, @"^Pulse\s+((?:In|Out)\[\d+\])\s*,\s*T\[(.+)\]\s*;?$",
                RegexOptions.IgnoreCase);
            if (pulse.Success)
            {
                return new PulseCommand(lineNumber, pulse.Groups[1].Value,
                    ParseExpression(pulse.Groups[2].Value.Trim(), lineNumber));
            }

            // The lazy condition group stops at the first comma before T[, so 'Wait In[1] == ON,
            // T[5]' yields the condition 'In[1] == ON' and a timeout of 5.
            var wait = Regex.Match(line, @"^Wait\s+(.+?)\s*,\s*T\[(.+)\]\s*;?$", RegexOptions.IgnoreCase);
            if (wait.Success)
            {
                var condition = ParseExpression(wait.Groups[1].Value.Trim(), lineNumber);
                var timeout = ParseExpression(wait.Groups[2].Value.Trim(), lineNumber);
                return new WaitCommand(lineNumber, condition, timeout);
            }

            var delay = Regex.Match(line, @"^Delay\s+T\[(.+)\]\s*;?$", RegexOptions.IgnoreCase);
            if (delay.Success)
            {
                return new DelayCommand(lineNumber, ParseExpression(delay.Groups[1].Value.Trim(), lineNumber));
            }

            // Assignment is tried last, so the keyword forms take precedence. The target may be
            // In, Out or their B and W forms, with an optional range such as OutW[0:3], and
            // everything after '=' is the value expression.
            var assign = Regex.Match(line, @"^((?:In|Out|InB|OutB|InW|OutW)\[\d+(?::\d+)?\])\s*=\s*(.+?)\s*;?$",
                RegexOptions.IgnoreCase);
            if (assign.Success)
            {
                return new AssignCommand(lineNumber, assign.Groups[1].Value,
                    ParseExpression(assign.Groups[2].Value.Trim(), lineNumber));
            }

            throw new ScriptParseException("Expected Pulse, Wait, Delay or IO assignment.", lineNumber);
        }

        /// <summary>
        /// Inverts the point for the duration and then restores it: an Out[2] that reads OFF is set
        /// ON, then OFF again. The original state is read once before the change, and the restore
        /// sits in finally, so it is still written when the delay is cancelled.
        /// </summary>
        private static async Task ExecutePulseAsync(PulseCommand pulse, ScriptContext context, CancellationToken token)
        {
            var originalState = ScriptValue.FromRaw(context.ReadAddress(pulse.Address)).AsBool();
            context.WriteAddress(pulse.Address, originalState ? "OFF" : "ON");
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, pulse.DurationSeconds.Evaluate(context).AsNumber())),
                    token);
            }
            finally
            {
                context.WriteAddress(pulse.Address, originalState ? "ON" : "OFF");
            }
        }

        /// <summary>
        /// Polls the condition every 20 ms until it holds, and throws TimeoutException once the
        /// timeout has passed. The condition is checked before the clock, so with T[0] it is tested
        /// once and a true result still succeeds.
        /// </summary>
        private static async Task WaitUntilAsync(WaitCommand wait, ScriptContext context, CancellationToken token)
        {
            var timeoutSeconds = Math.Max(0, wait.TimeoutSeconds.Evaluate(context).AsNumber());
            var sw = Stopwatch.StartNew();
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (wait.Condition.Evaluate(context).AsBool())
                    return;
                if (sw.Elapsed.TotalSeconds >= timeoutSeconds)
                    throw new TimeoutException("Wait timed out after " + timeoutSeconds.ToString(CultureInfo.InvariantCulture) + " seconds.");
                await Task.Delay(20, token);
            }
        }

        /// <summary>
        /// Cuts the line at whichever of '#' or '//' comes first, so 'Out[1] = ON # set' becomes
        /// 'Out[1] = ON '.
        /// </summary>
        private static string StripComment(string line)
        {
            var hash = line.IndexOf('#', StringComparison.Ordinal);
            var slash = line.IndexOf("//", StringComparison.Ordinal);
            var index = hash < 0 ? slash : slash < 0 ? hash : Math.Min(hash, slash);
            return index < 0 ? line : line.Substring(0, index);
        }

        /// <summary>
        /// Parses one complete expression, and ExpectEnd makes any tokens left over an error.
        /// </summary>
        private static Expr ParseExpression(string text)
        {
            var parser = new ExpressionParser(text);
            var expr = parser.ParseExpression();
            parser.ExpectEnd();
            return expr;
        }

        private static Expr ParseExpression(string text, int lineNumber)
        {
            try
            {
                return ParseExpression(text);
            }
            catch (ScriptParseException ex)
            {
                // Keeps a line number that is already nonzero and replaces the parser's 0 with the
                // script line.
                throw new ScriptParseException(ex.Message, ex.LineNumber <= 0 ? lineNumber : ex.LineNumber);
            }
        }
    }
}
