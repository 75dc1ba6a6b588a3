/*
 * Splits source text into coloring tokens for a set of languages without changing a single
 * character. Tokenize looks up a Lang rule set through Resolve and walks the text once. At each
 * position it tries block and line comments, strings, numbers, tag names and identifiers in a
 * fixed order. Everything unclassified collects in a buffer, which is flushed as one Plain token
 * before the next typed token. BuildLangs builds the rule sets once into a static table, where
 * several names map to the same Lang instance and CLike supplies the shared C-family comment and
 * quote syntax.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PdfAnnotator
{
    /// <summary>
    /// 按语言把一段代码分成带语义的标记（token）。只做渲染辅助：识别出的标记交给
    /// <see cref="CodeEditorControl"/> 涂不同颜色，文本本身一个字符都不动。
    /// 这是刻意写成「只切分、不改写」的状态机：保存/校验/复制等所有文本操作拿到的
    /// 仍然是未经任何处理的源码。
    /// 识别范围是「可读」而非「编译通过」——字符串、注释、数字、关键字四类就够产生可用的语法色。</summary>
    public static class CodeHighlighter
    {
        /// <summary>
        /// Plain covers everything left unclassified: ordinary identifiers, operators, whitespace,
        /// newlines and stray delimiters.
        /// </summary>
        public enum TokenKind { Plain, Keyword, String, Comment, Number }

        public readonly record struct Token(TokenKind Kind, string Text);

        /// <summary>把完整代码切成标记。返回的标记按原文顺序排列，且把每个字符恰好归进一个标记
        /// ——把所有标记的 Text 拼起来就等于原文。
        /// 未识别的语言（或 language 留空）整段返回一个 Plain 标记，等同于不着色。</summary>
        public static List<Token> Tokenize(string code, string language)
        {
            Lang? lang = Resolve(language);
            // An unknown or blank language yields one Plain token even for empty code, while a
            // known language with empty code yields an empty list.
            if (lang is null)
                return new List<Token> { new(TokenKind.Plain, code) };

            var tokens = new List<Token>();
            var plain = new StringBuilder();
            int i = 0;
            int n = code.Length;

            // 普通文本先攒着，等下一个类型化标记落地时一起 flush——相邻的普通文本合并成一个 Plain 标记。
            void FlushPlain()
            {
                // Skipping an empty buffer keeps zero-length Plain tokens out of the result.
                if (plain.Length == 0) return;
                tokens.Add(new Token(TokenKind.Plain, plain.ToString()));
                plain.Clear();
            }

            // Flushing first keeps token order equal to text order; setting i to end is how every
            // typed branch advances the scan.
            void Emit(TokenKind kind, int start, int end)
            {
                FlushPlain();
                tokens.Add(new Token(kind, code.Substring(start, end - start)));
                i = end;
            }

            // Each pass consumes at least one character, so the loop always ends: typed branches
            // advance through Emit, identifiers by direct assignment, and the fallback by one.
            while (i < n)
            {
                char ch = code[i];

                // 块注释先于行注释判断；块注释未闭合时一直延伸到文末。
                if (lang.BlockOpen is not null && Starts(code, i, lang.BlockOpen))
                {
                    int close = code.IndexOf(lang.BlockClose!, i + lang.BlockOpen.Length, StringComparison.Ordinal);
                    Emit(TokenKind.Comment, i, close < 0 ? n : close + lang.BlockClose!.Length);
                    continue;
                }

                bool lineComment = false;
                // Markers are tried in array order and the first match wins; the comment stops
                // before the newline, which then becomes plain text.
                foreach (string marker in lang.LineComments)
                {
                    if (Starts(code, i, marker))
                    {
                        int end = code.IndexOf('\n', i);
                        Emit(TokenKind.Comment, i, end < 0 ? n : end);
                        lineComment = true;
                        break;
                    }
                }
                if (lineComment) continue;

                // Any character listed in Quotes opens a string; rule sets that don't override
                // Quotes use double and single quotes.
                if (lang.Quotes.IndexOf(ch) >= 0)
                {
                    int end;
                    // Example in Python: at """doc""" the triple check succeeds, the close search
                    // starts after the opener, and the string token covers all 9 characters.
                    if (lang.TripleQuote && Starts(code, i, new string(ch, 3)))
                    {
                        // Python 的三引号字符串/文档字符串：跨多行，中间的换行照常计入。
                        int close = code.IndexOf(new string(ch, 3), i + 3, StringComparison.Ordinal);
                        end = close < 0 ? n : close + 3;
                    }
                    else
                    {
                        // Raw strings skip both the escape rule and the newline stop, so a
                        // backtick string runs to the next backtick or to the end of the text.
                        bool raw = ch == '`' && lang.RawBacktick;
                        end = i + 1;
                        while (end < n)
                        {
                            // A backslash skips itself and the next character, so an escaped quote
                            // does not close the string; when the backslash is last, end passes n
                            // and the Math.Min below clamps it.
                            if (!raw && code[end] == '\\') { end += 2; continue; }
                            if (code[end] == ch) { end++; break; }
                            if (code[end] == '\n' && !raw) break; // 单行字符串里的换行视为未闭合，到此为止
                            end++;
                        }
                        end = Math.Min(end, n);
                    }
                    Emit(TokenKind.String, i, end);
                    continue;
                }

                // The previous-character check keeps digits glued to letters out of numbers: "1a2"
                // yields Number "1a", then the "2" after the letter falls through to plain text.
                if (char.IsDigit(ch) && (i == 0 || !IsIdentChar(code[i - 1], lang)))
                {
                    int end = i + 1;
                    // 0x / 0b 前缀整体算一个数字，否则 0xFF 会被切成 Number(0) + Number(xFF)。
                    if (ch == '0' && end < n && (code[end] == 'x' || code[end] == 'X' || code[end] == 'b' || code[end] == 'B'))
                    {
                        // The prefix letter is consumed here, then hex digits and underscores;
                        // "0xFF" becomes one token.
                        end++;
                        while (end < n && (IsHexDigit(code[end]) || code[end] == '_')) end++;
                    }
                    else
                    {
                        while (end < n && (char.IsDigit(code[end]) || code[end] == '.' || code[end] == '_')) end++;
                        // 科学计数法（1e10、2.5e-3）：e 后必须跟数字（可带符号）才算指数。
                        if (end < n && (code[end] == 'e' || code[end] == 'E'))
                        {
                            // Example 2.5e-3: the digit loop stops at e, k skips the sign, finds
                            // 3, and the token runs through it; in "1else" the e is followed by l,
                            // so no exponent is taken, but the suffix loop then absorbs "else".
                            int k = end + 1;
                            if (k < n && (code[k] == '+' || code[k] == '-')) k++;
                            if (k < n && char.IsDigit(code[k]))
                            {
                                end = k;
                                while (end < n && char.IsDigit(code[end])) end++;
                            }
                        }
                    }
                    // 数字尾后缀（1UL、3.14f、42L）：紧贴数字的字母属于数字本身。
                    while (end < n && char.IsLetter(code[end])) end++;
                    Emit(TokenKind.Number, i, end);
                    continue;
                }

                // 标签语言（HTML/XML 系）：标签名涂关键字色，`<` 与 `</` 仍算普通文本。
                if (lang.TagNames && ch == '<')
                {
                    // s skips an optional slash, so closing tags are handled like opening ones;
                    // names may hold letters, digits, hyphens and colons, which covers prefix:name
                    // forms.
                    int s = i + 1;
                    if (s < n && code[s] == '/') s++;
                    int nameEnd = s;
                    while (nameEnd < n && (char.IsLetterOrDigit(code[nameEnd]) || code[nameEnd] == '-' || code[nameEnd] == ':')) nameEnd++;
                    // If no name follows, as in "a < b", the < falls through to the later branches
                    // and ends up as plain text.
                    if (nameEnd > s)
                    {
                        // `<` 入普通缓冲、标签名入 Keyword token——Emit 时 FlushPlain 把 `<` 一起落地。
                        plain.Append(code, i, s - i);
                        // Example: "</div>" puts "</" in the plain buffer and emits "div" as
                        // Keyword; the closing > is read later as plain text.
                        Emit(TokenKind.Keyword, s, nameEnd);
                        continue;
                    }
                }

                // Words are read whole before the keyword lookup, so "format" is never split into
                // "for" plus text.
                if (IsIdentStart(ch, lang))
                {
                    int end = i + 1;
                    while (end < n && IsIdentChar(code[end], lang)) end++;
                    string word = code.Substring(i, end - i);
                    // For SQL the word is upper-cased to match the upper-case set, so "select"
                    // matches SELECT; elsewhere case matters, so "If" is not a C# keyword.
                    string probe = lang.CaseInsensitive ? word.ToUpperInvariant() : word;
                    if (lang.Keywords.Contains(probe))
                        Emit(TokenKind.Keyword, i, end);
                    else
                    {
                        plain.Append(word);
                        i = end; // 普通标识符一个个累积，交给上面 flush 的合并逻辑
                    }
                    continue;
                }

                // Operators, whitespace and newlines go into the buffer one character at a time.
                plain.Append(ch);
                i++;
            }

            // Emits trailing plain text that no typed token followed.
            FlushPlain();
            return tokens;
        }

        /// <summary>
        /// Compares at most marker.Length characters from i; near the end of the text the shorter
        /// remainder compares unequal, so callers need no bounds check.
        /// </summary>
        private static bool Starts(string s, int i, string marker) =>
            string.CompareOrdinal(s, i, marker, 0, marker.Length) == 0;

        private static bool IsHexDigit(char c) =>
            c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F';

        /// <summary>
        /// With DollarIdent set, $ and @ both start and continue identifiers, so "$path" is read as
        /// one word and checked against the keyword set.
        /// </summary>
        private static bool IsIdentStart(char c, Lang lang) =>
            char.IsLetter(c) || c == '_' || (lang.DollarIdent && (c == '$' || c == '@'));

        private static bool IsIdentChar(char c, Lang lang) =>
            char.IsLetterOrDigit(c) || c == '_' || (lang.DollarIdent && (c == '$' || c == '@'));

        /// <summary>按语言名（忽略首尾空白与大小写）查表。留空或未列出的语言返回 null，照常纯文本显示。</summary>
        private static Lang? Resolve(string? language)
        {
            // Example: " C# " is trimmed and lowered to "c#", the name the C# rule set is
            // registered under.
            if (string.IsNullOrWhiteSpace(language)) return null;
            return Langs.TryGetValue(language.Trim().ToLowerInvariant(), out Lang? lang) ? lang : null;
        }

        // ---- 语言注册表 ----
        // 关键字按原样存、大小写敏感匹配；CaseInsensitive 的语言（SQL）存大写，匹配前先转大写。

        private static readonly Dictionary<string, Lang> Langs = BuildLangs();

        /// <summary>
        /// A mutable rule set; BuildLangs shares one instance among all names passed to a single
        /// Add call, so changing a field through one alias changes it for the others too.
        /// </summary>
        private sealed class Lang
        {
            /// <summary>
            /// Matching is ordinal, so a case-insensitive language must store its keywords
            /// upper-case, because Tokenize only upper-cases the probe.
            /// </summary>
            public HashSet<string> Keywords = new(StringComparer.Ordinal);
            /// <summary>
            /// Empty by default: a language without line markers gets only block comments, if it
            /// has any.
            /// </summary>
            public string[] LineComments = Array.Empty<string>();
            /// <summary>
            /// BlockClose has to be set whenever BlockOpen is, since Tokenize reads it with the
            /// null-forgiving operator.
            /// </summary>
            public string? BlockOpen, BlockClose;
            public string Quotes = "\"'";
            public bool TripleQuote;       // 三引号字符串（Python）
            public bool RawBacktick;       // 反引号字符串不处理转义、可跨行（JS 模板字符串 / Go 原始字符串）
            public bool TagNames;          // 尖括号标签名单独着色（HTML/XML/XAML）
            public bool DollarIdent;       // 标识符允许 $ 和 @（PHP、Shell、PowerShell）
            public bool CaseInsensitive;   // 关键字匹配忽略大小写（SQL）
        }

        private static Dictionary<string, Lang> BuildLangs()
        {
            // Add assigns through the indexer, so a name registered twice keeps the later rule
            // set.
            var langs = new Dictionary<string, Lang>();

            void Add(Lang lang, params string[] names)
            {
                foreach (string name in names) langs[name] = lang;
            }

            // C 系语言（C#、JS/TS、Java、Kotlin、C/C++、Go、Rust、PHP）的注释与字符串写法相同，
            // 都由 CLike 创建，只有关键字集合各自不同。

            Add(CLike(
                "if else for while do switch case default break continue return new this null true false "
                + "void class struct enum interface static const public private protected try catch finally throw "
                + "int long short byte char bool boolean float double string var namespace using base "
                + "abstract virtual override sealed readonly async await yield in is as out ref params "
                + "typeof sizeof lock event delegate operator implicit explicit get set init record where "
                + "checked unchecked unsafe fixed stackalloc uint ulong ushort sbyte decimal object "
                + "dynamic nameof with when foreach"), "csharp", "cs", "c#");

            Add(CLike(
                "if else for while do switch case default break continue return new this null true false "
                + "void class struct enum interface static const public private protected try catch finally throw "
                + "int long short byte char bool boolean float double string var let function import export "
                + "from extends super typeof instanceof of delete undefined NaN type declare implements module "
                + "require yield async await any never unknown number symbol readonly keyof constructor package"),
                "javascript", "js", "typescript", "ts", "jsx", "tsx");
            // All six names share the instance created just above, so these settings reach every
            // alias.
            foreach (var name in new[] { "javascript", "js", "typescript", "ts", "jsx", "tsx" })
            {
                langs[name].Quotes = "\"'`";
                langs[name].RawBacktick = true;
            }

            Add(CLike(
                "if else for while do switch case default break continue return new this null true false "
                + "void class struct enum interface static const public private protected try catch finally throw "
                + "int long short byte char bool boolean float double string var package import extends implements "
                + "super instanceof abstract final synchronized transient volatile native strictfp throws assert"),
                "java");

            Add(CLike(
                "if else for while do switch case default break continue return new this null true false "
                + "void class struct enum interface static const public private protected try catch finally throw "
                + "int long short byte char bool boolean float double string var package import extends implements "
                + "super instanceof abstract final synchronized transient volatile native strictfp throws assert "
                + "fun val when object data sealed override open companion is in as lateinit by"),
                "kotlin", "kt");

            Add(CLike(
                "if else for while do switch case default break continue return new this null true false "
                + "void class struct enum interface static const public private protected try catch finally throw "
                + "int long short byte char bool boolean float double string var auto register extern volatile unsigned "
                + "signed sizeof typedef union goto inline template typename virtual friend explicit operator "
                + "nullptr constexpr noexcept delete using namespace include define ifdef ifndef endif pragma "
                + "std size_t uint8_t uint16_t uint32_t uint64_t int8_t int16_t int32_t int64_t"),
                "c", "cpp", "c++", "cc", "h", "hpp");

            Add(CLike(
                "package import func var const type struct interface map chan go defer select range return "
                + "if else for switch case default break continue fallthrough goto nil true false "
                + "int int8 int16 int32 int64 uint uint8 uint16 uint32 uint64 float32 float64 string bool byte rune "
                + "error make new len cap append"), "go", "golang");
            // Set through "go", these fields also apply to "golang", which shares the instance.
            langs["go"].Quotes = "\"'`";
            langs["go"].RawBacktick = true;

            Lang rust = CLike(
                "fn let mut const static struct enum impl trait for in while loop if else match return use mod "
                + "pub crate self super as where type unsafe async await move ref dyn box true false Some None Ok Err "
                + "i8 i16 i32 i64 i128 isize u8 u16 u32 u64 u128 usize f32 f64 bool char str String Vec Option Result");
            // Only double quotes open strings here, so an apostrophe such as the one in 'a stays
            // plain text.
            rust.Quotes = "\"";
            Add(rust, "rust", "rs");

            Add(CLike(
                "function return if else elseif for foreach while do switch case default break continue "
                + "class extends implements new this null true false public private protected static abstract "
                + "final try catch finally throw use namespace echo print array isset unset empty require "
                + "include var const interface trait fn match"), "php");
            // PHP variables such as $name are read as single identifiers and then checked against
            // the keyword list.
            langs["php"].DollarIdent = true;
            langs["php"].LineComments = new[] { "//", "#" }; // PHP 的 # 也是行注释

            // 下面这些语言没有 C 系形态，要么注释/字符串形态本身就不同，要么必须单列（脚本语言）。

            {
                // TripleQuote lets three matching quotes open a string that runs to the next three
                // of the same kind.
                var py = new Lang
                {
                    Keywords = Words("def class return if elif else for while in not and or is None True False import from "
                        + "as with try except finally raise pass break continue lambda yield global nonlocal assert del async "
                        + "await print self cls int str float bool list dict set tuple len range open type isinstance super"),
                    LineComments = new[] { "#" },
                    TripleQuote = true,
                };
                Add(py, "python", "py", "python3");

                // Example: "$#" yields the identifier "$" as plain text, then a comment starting
                // at #, since # is not an identifier character.
                var shell = new Lang
                {
                    Keywords = Words("if then else elif fi for while until do done case esac in function return exit "
                        + "export local readonly declare echo printf read cd ls cp mv rm mkdir cat grep sed awk sudo apt "
                        + "pip npm git dotnet true false set unset source alias"),
                    LineComments = new[] { "#" },
                    DollarIdent = true,
                };
                Add(shell, "bash", "sh", "shell", "zsh", "console");

                // The <# opener is checked before the # line marker, so block comments are
                // recognised even though they start near a # character.
                var ps = new Lang
                {
                    Keywords = Words("function param if else elseif foreach for while do until switch return try catch finally "
                        + "throw break continue begin process end class enum using in filter trap"),
                    LineComments = new[] { "#" },
                    BlockOpen = "<#",
                    BlockClose = "#>",
                    DollarIdent = true,
                };
                Add(ps, "powershell", "ps1", "pwsh", "ps");

                var bat = new Lang
                {
                    Keywords = Words("cls echo set if else for in do goto call exit rem pause start"),
                    LineComments = new[] { "rem ", "REM ", "::" },
                };
                Add(bat, "batch", "bat", "cmd");

                // Keywords are stored upper-case to pair with CaseInsensitive, which upper-cases
                // each word before lookup.
                var sql = new Lang
                {
                    Keywords = Words("SELECT FROM WHERE INSERT INTO VALUES UPDATE SET DELETE CREATE TABLE DROP ALTER ADD INDEX VIEW "
                        + "PRIMARY KEY FOREIGN REFERENCES NOT NULL DEFAULT UNIQUE AND OR IN IS LIKE BETWEEN EXISTS JOIN INNER LEFT RIGHT "
                        + "OUTER FULL CROSS ON AS ORDER BY GROUP HAVING LIMIT OFFSET UNION ALL DISTINCT COUNT SUM AVG MIN MAX CASE WHEN "
                        + "THEN ELSE END BEGIN COMMIT ROLLBACK TRANSACTION INTEGER INT TEXT VARCHAR CHAR REAL FLOAT BLOB BOOLEAN DATE "
                        + "DATETIME TIMESTAMP IF ASC DESC WITH RETURNING AUTOINCREMENT CONSTRAINT CHECK CASCADE TRUNCATE EXPLAIN PRAGMA"),
                    LineComments = new[] { "--" },
                    BlockOpen = "/*",
                    BlockClose = "*/",
                    CaseInsensitive = true,
                };
                Add(sql, "sql", "sqlite", "mysql", "postgresql", "postgres", "pgsql", "tsql");

                // Only double quotes open strings, so a single quote in the data stays plain;
                // jsonc below adds the two comment forms.
                var json = new Lang
                {
                    Keywords = Words("true false null"),
                    Quotes = "\"",
                };
                Add(json, "json");
                var jsonc = new Lang
                {
                    Keywords = Words("true false null"),
                    Quotes = "\"",
                    LineComments = new[] { "//" },
                    BlockOpen = "/*",
                    BlockClose = "*/",
                };
                Add(jsonc, "jsonc", "json5");

                // Shared by several #-comment config formats; only the listed literal words get
                // keyword color.
                var yaml = new Lang
                {
                    Keywords = Words("true false null yes no on off"),
                    LineComments = new[] { "#" },
                };
                Add(yaml, "yaml", "yml", "toml", "properties", "conf", "dockerfile", "makefile", "gitignore", "env");

                var ini = new Lang
                {
                    Keywords = Words("true false"),
                    LineComments = new[] { "#", ";" },
                };
                Add(ini, "ini");

                // No keyword list: tag names are colored by the TagNames branch, and <!-- comments
                // are caught by the block check that runs before it.
                var tags = new Lang { TagNames = true, BlockOpen = "<!--", BlockClose = "-->" };
                Add(tags, "html", "xml", "xaml", "svg", "vue", "xhtml", "csproj");

                // CSS values such as 12px become one Number token, because the suffix loop absorbs
                // the unit letters.
                var css = new Lang
                {
                    BlockOpen = "/*",
                    BlockClose = "*/",
                    LineComments = new[] { "//" }, // SCSS/Less 的行注释；标准 CSS 没有，url() 里的 // 会被误判，罕见且可接受
                };
                Add(css, "css", "scss", "less");

                var lua = new Lang
                {
                    Keywords = Words("function end if elseif else for while break return local true false nil and or not repeat "
                        + "until then do in"),
                    LineComments = new[] { "--" },
                };
                Add(lua, "lua");

                var ruby = new Lang
                {
                    Keywords = Words("def end if elsif else unless while until for in do return class module self nil true false "
                        + "require require_relative include attr_accessor puts print begin rescue ensure yield lambda proc"),
                    LineComments = new[] { "#" },
                };
                Add(ruby, "ruby", "rb");

                var swift = new Lang
                {
                    Keywords = Words("func let var if else guard for while in return class struct enum protocol extension import "
                        + "self nil true false switch case default break continue throw throws try catch async await static private "
                        + "public internal fileprivate override init deinit"),
                    LineComments = new[] { "//" },
                    BlockOpen = "/*",
                    BlockClose = "*/",
                    Quotes = "\"",
                };
                Add(swift, "swift");

                var dart = new Lang
                {
                    Keywords = Words("void main int double String bool var final const class extends implements if else for while "
                        + "do switch case default break continue return new this super null true false import library async await "
                        + "Future List Map Set"),
                    LineComments = new[] { "//" },
                    BlockOpen = "/*",
                    BlockClose = "*/",
                };
                Add(dart, "dart");

                // Only double quotes open strings, so an apostrophe after a value is left as plain
                // text.
                var matlab = new Lang
                {
                    Keywords = Words("function end if elseif else for while break return true false"),
                    LineComments = new[] { "%" },
                    Quotes = "\"",
                };
                Add(matlab, "matlab");

                var r = new Lang
                {
                    Keywords = Words("function if else for while in repeat break next return TRUE FALSE NULL NA library"),
                    LineComments = new[] { "#" },
                };
                Add(r, "r");
            }

            return langs;
        }

        private static Lang CLike(string keywords) => new()
        {
            Keywords = Words(keywords),
            LineComments = new[] { "//" },
            BlockOpen = "/*",
            BlockClose = "*/",
        };

        /// <summary>
        /// Splits on single spaces and drops empty entries, so doubled spaces where keyword strings
        /// are joined add no blank keyword; duplicates collapse in the set.
        /// </summary>
        private static HashSet<string> Words(string s) =>
            new(s.Split(' ', StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
    }
}
