using Microsoft.CSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace BRIDATO.Util {
	/// <summary>
	/// Classe pour convertir des codes WL en C# et les évaluer
	/// </summary>
	public class BRIDATOWindevEval {
		/// <summary>
		/// Convertit un code WL en code C# inséré dans le prototype donné
		/// </summary>
		/// <param name="codeWindev"></param>
		/// <param name="protoDotNet"></param>
		/// <returns></returns>
        public static string ConvertirWLEnDotNet(string codeWindev, string protoDotNet = "{0}") {
			// The root block is parsed as a Methode; the result is inserted in protoDotNet at {0},
			// so literal braces there must be doubled.
			var rootBloc = new WDBloc(codeWindev);
			return string.Format(protoDotNet, rootBloc.RecupererCodeDotNet());
		}
		/// <summary>
		/// Evaluer un code Windev et appeler le function avec le résultat au format T
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="codeWindev"></param>
		/// <param name="protoDotNet"></param>
        /// <param name="classPath">Type de la classe à evaluer</param>
        /// <param name="nameFunction">Nom de la function à evaluer (méthode statique)</param>
		/// <returns></returns>
		public static T EvalWindev<T>(string codeWindev, string protoDotNet, string classPath,string nameFunction,params object[] args) {
			return EvalDotNet<T>(ConvertirWLEnDotNet(codeWindev, protoDotNet),classPath, nameFunction, args);
		}

		/// <summary>
		/// Evaluer un code DotNet et appeler le function avec le résultat au format T
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="codeDotNet"></param>
        /// <param name="classPath">Type de la classe à evaluer</param>
        /// <param name="nameFunction">Nom de la function à evaluer (méthode statique)</param>
		/// <returns></returns>
		public static T EvalDotNet<T>(string codeDotNet,string classPath, string nameFunction,params object[] args) {
			var CSProvider = new CSharpCodeProvider();
			var codeParams = new System.CodeDom.Compiler.CompilerParameters();
			codeParams.GenerateExecutable = false;
			codeParams.IncludeDebugInformation = false;
			codeParams.GenerateInMemory = true;
			codeParams.WarningLevel = 3;
			codeParams.TreatWarningsAsErrors = false;
			codeParams.CompilerOptions = "/optimize";
			codeParams.ReferencedAssemblies.Add("System.dll");
			// Only System.dll is referenced, so the compiled code can use no type outside it.
			var results = CSProvider.CompileAssemblyFromSource(codeParams, codeDotNet);
			if (results.Errors.HasErrors) {
                string error = string.Empty;
                foreach (System.CodeDom.Compiler.CompilerError err in results.Errors)
                    error += string.Format("Ligne: {0}, Numéro erreur: {1}, {2}{3}", err.Line, err.ErrorNumber, err.ErrorText, Environment.NewLine);
                throw new Exception("Erreur de compilation: " + error);
			}
			// classPath must be the full name with namespace; an unknown type or method gives null
			// and then a NullReferenceException.
			var classType = results.CompiledAssembly.GetType(classPath);
			var methode = classType.GetMethod(nameFunction);
			// The static method's return value is cast straight to T; a boxed value type must
			// match T exactly or the cast throws.
			return (T)methode.Invoke(null, args);
		}

		//======================== Méthodes PRIVATES

		private class WDBloc {
			/// <summary>
			/// Type de bloc de code
			/// </summary>
			public enum BlocType {
				Methode,
				Ligne,
				Si,
				Sinon,
				Selon,
				Cas,
				Pour,
				Boucle,
				TantQue
			}
			private int _iLine; //Numéro de la ligne courrante
			protected WDBloc Parent { get; set; }
			protected BlocType Type { get; set; }
			private string Condition { get; set; } = String.Empty;
			protected List<WDVar> Variables { get; set; } = new List<WDVar>();
			protected List<WDBloc> Enfants { get; set; } = new List<WDBloc>(); //Tableau des blocs enfants de ce bloc
			private string CodeFinal { get; set; } = String.Empty;
			///<summary>Constuction d'un bloc</summary>
			/// <param name="code"> Ligne de code</param>
			public WDBloc(string code, BlocType type = BlocType.Methode, WDBloc parent = null) {
                Type = type;
				Parent = parent;
				if (type == BlocType.Ligne) {
					// Tested before the ternary pattern, so a line starting with one of these
					// words (not an identifier beginning with them) becomes return, continue or
					// break whatever follows; only "renvoyer" keeps its expression.
					var m = Regex.Match(code, @"^(?:(retour\b)|(renvoyer\s)|(continuer\b)|(sortir\b))(.*)?", RegexOptions.IgnoreCase);
					if (m.Success) {
						if (!string.IsNullOrEmpty(m.Groups[1].Value))
							CodeFinal = "return";
						else if (!string.IsNullOrEmpty(m.Groups[2].Value))
							CodeFinal = "return " + m.Groups[5].Value.Trim();
						else if (!string.IsNullOrEmpty(m.Groups[3].Value))
							CodeFinal = "continue";
						else
							CodeFinal = "break";
					} else {
						//Si X=Y ? Z sinon W
						m = Regex.Match(code, @"(.+?)(?:[=])(.+)(?:[?])(.+)(?:SINON|ELSE)(.+)", RegexOptions.IgnoreCase);
						if (m.Success) {
							CodeFinal = m.Groups[1].Value.Trim() + " = ((" + ReplaceWDOperator(m.Groups[2].Value)
										+ ") ? (" + m.Groups[3].Value.Trim() + ") : (" + m.Groups[4].Value.Trim() + "))";
						} else
							CodeFinal = code;

					}
				} else {
					Parse(code);
				}
			}
			/// <summary>
			/// Construit le code .Net
			/// </summary>
			/// <returns></returns>
			public string RecupererCodeDotNet() {
				var sb = new StringBuilder();
				foreach (var variable in Variables) {
					sb.Append($"{variable.Type} {variable.Name} = ");
					switch (variable.Type) {
						// The value is quoted as is, so a string holding a double quote or
						// backslash yields invalid C#.
						case TypeCode.String: sb.Append($"\"{variable.Valeur}\";"); break;
						// Convert gives "True"/"False", lowered here to the C# keywords true and
						// false.
						case TypeCode.Boolean: sb.Append($"{variable.Valeur};".ToLower()); break;
						case TypeCode.Decimal: sb.Append(FormattableString.Invariant($"{variable.Valeur}m;")); break;
						default: sb.Append(FormattableString.Invariant($"{variable.Valeur};")); break;
					}
				}
				foreach (var bloc in Enfants) {
					switch (bloc.Type) {
						case BlocType.Ligne: sb.Append(bloc.CodeFinal + ";"); break;
						case BlocType.Si:
							sb.Append($"if ({ bloc.Condition}) {{{ bloc.RecupererCodeDotNet()}}}"); break;
						case BlocType.Sinon:
							sb.Append(" else ");
							if (string.IsNullOrEmpty(bloc.Condition))
								sb.Append("{" + bloc.RecupererCodeDotNet() + "}");
							else
								sb.Append("if (" + bloc.Condition + ") {" + bloc.RecupererCodeDotNet() + "}");
							break;
						case BlocType.Selon:
							sb.Append($"switch ({ bloc.Condition}) {{{ bloc.RecupererCodeDotNet()}}}"); break;
						case BlocType.Cas:
							if (string.IsNullOrEmpty(bloc.Condition))
								sb.Append("default : {" + bloc.RecupererCodeDotNet() + "break;}");
							else {
								// "CAS 1,2" becomes two stacked case labels sharing one body.
								var conds = bloc.Condition.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
								foreach (var condition in conds) {
									sb.Append("case (" + condition + "):");
								}
								sb.Append("{" + bloc.RecupererCodeDotNet() + "break;}");
							}
							break;
						case BlocType.Pour:
							sb.Append($"for ({ bloc.Condition}) {{{ bloc.RecupererCodeDotNet()}}}"); break;
						case BlocType.TantQue:
							sb.Append($"while ({ bloc.Condition}) {{{ bloc.RecupererCodeDotNet()}}}"); break;
						case BlocType.Boucle:
							// Condition holds "count|doWhileCondition": an empty count with a tail
							// becomes do-while, both empty give an endless loop, a count gives a
							// fixed-count for.
							var conditions = bloc.Condition.Split(new char[] { '|' }, 2);
							if (conditions.Length < 1 || string.IsNullOrEmpty(conditions[0])) {
								if (conditions.Length > 1 && !string.IsNullOrEmpty(conditions[1])) {
									sb.Append("do {" + bloc.RecupererCodeDotNet()
										+ "} while (" + conditions[1] + ");");
								}else
									sb.Append("while (true) {" + bloc.RecupererCodeDotNet() + "}");
							} else {
								// The counter is named after the number of enclosing BOUCLE blocks, so a
								// nested counted loop does not declare the same local again.
								int iNiveau = 0;
								for (var parent = this; parent != null; parent = parent.Parent)
									if (parent.Type == BlocType.Boucle) iNiveau++;
								string sCompteur = "_wd_loop" + (iNiveau > 0 ? iNiveau.ToString() : "");
								sb.Append("for (int " + sCompteur + "=0;" + sCompteur + "<" + conditions[0]
									+ ";" + sCompteur + "++) {" + bloc.RecupererCodeDotNet() + "}");
							}
							break;
					}
				}
				return sb.ToString();
			}
			/// <summary>
			/// Analyse une ligne de code (peut etre une série de code avec \r\n et regroupe les blocs Si Pour Boucle HTQ en blocs
			/// </summary>
			/// <param name="code"></param>
			private void Parse(string code) {
				var lines = code.Trim().Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
				while (_iLine < lines.Length) {
					if(string.IsNullOrWhiteSpace(lines[_iLine]) || lines[_iLine].TrimStart().StartsWith("//")) {
						_iLine++;
						continue;
                    }
                    // Strips a trailing "//" comment; a "//" inside a string literal is kept.
                    lines[_iLine] = Regex.Replace(lines[_iLine], @"^((?:[^""/]|""[^""]*""|/(?!/))*)//.*", "$1").Trim();
                    // Order matters: declarations are tried before control keywords, and the first
                    // matcher that succeeds consumes the line and advances _iLine.
                    if (!ChercheVariable(lines) &&
                        !AjouterSi(lines) &&
                        !AjouterSinon(lines) &&
                        !AjouterSelon(lines) &&
                        !AjouterCas(lines) &&
                        !AjouterPour(lines) &&
                        !AjouterBoucle(lines) &&
                        !AjouterTantQue(lines)) {
						// A FIN or END line ends this block's parse; the caller already copied it
						// into the block text.
						if (RegexStartsWith(lines[_iLine], @"FIN\b|END\b"))
							return;
						AjouterLigne(lines);
					}
				}
			}

			/// <summary>
			/// Regroupe le bloc en variable CAS
			/// </summary>
			/// <returns></returns>
			private bool AjouterCas(string[] lines) {
				var m = Regex.Match(lines[_iLine], @"(?:CASE?\s+)(.+)", RegexOptions.IgnoreCase);
				if (m.Success && m.Index == 0) {
					_iLine++;
					var bloc = new WDBloc(LireBloc(lines, "CASE?\\s|AUTRES?\\s+CAS\\s?|OTHER\\s+CASE\\s?"), BlocType.Cas, this);
					bloc.Condition = ReplaceWDOperator(m.Groups[1].Value).Trim(':').Trim();
					// A CAS met inside a CAS body is a sibling case, so it is hoisted to the Selon
					// parent.
					if (Type == BlocType.Cas)
						Parent.Enfants.Add(bloc);
					else
						Enfants.Add(bloc);
					return true;
				}
				m = Regex.Match(lines[_iLine], @"(?:AUTRES?\s+(?:CAS)?|OTHER\s+CASE)(.+)", RegexOptions.IgnoreCase);
				if (m.Success && m.Index == 0) {
					_iLine++;
					var bloc = new WDBloc(LireBloc(lines, "CASE?\\s|AUTRES?\\s+CAS\\s?|OTHER\\s+CASE\\s?"), BlocType.Cas, this);
					Enfants.Add(bloc);
					return true;
				}
				return false;
			}
			/// <summary>
			/// Ajoute une ligne sans blocs de contrôles
			/// </summary>
			/// <param name="lines"></param>
			private void AjouterLigne(string[] lines) {
				var bloc = new WDBloc(lines[_iLine], BlocType.Ligne, this);
				Enfants.Add(bloc);
				_iLine++;
			}
			/// <summary>
			/// Regroupe le bloc en variable TANTQUE while
			/// </summary>
			/// <returns></returns>
			private bool AjouterTantQue(string[] lines) {
				var m = Regex.Match(lines[_iLine], @"(?:TANTQUE\b|WHILE\b)(.+)", RegexOptions.IgnoreCase);
				if (m.Success && m.Index == 0) {
					_iLine++;
					var bloc = new WDBloc(LireBloc(lines, incFin: true), BlocType.TantQue, this);//Boucle TantQue/FIN ou While/End
					bloc.Condition = ReplaceWDOperator(m.Groups[1].Value);
					Enfants.Add(bloc);
					return true;
				}

				return false;
			}
			/// <summary>
			/// Regroupe le bloc en variable BOUCLE loop
			/// </summary>
			/// <returns></returns>
			private bool AjouterBoucle(string[] lines) {
				// The trailing "(.+)?" is optional, so any line starting with the word BOUCLE or
				// LOOP, even with no count, opens a loop.
				var m = Regex.Match(lines[_iLine], @"(?:BOUCLE\b|LOOP\b)(.+)?", RegexOptions.IgnoreCase);
				if (m.Success && m.Index == 0) {
					_iLine++;
					var bloc = new WDBloc(LireBloc(lines, "FIN\\b|A\\s+FAIRE\\s+TANTQUE\\s?", true), BlocType.Boucle, this);//Boucle/FIN ou A FAIRE TQ/FIN
					bloc.Condition = ReplaceWDOperator(m.Groups[1].Value).Trim('(', ')');
					//Boucle / A faire Tantque x /Fin
					m = Regex.Match(lines[_iLine - 1], @"(?:A\s+FAIRE\s+TANTQUE\s?|DO\s+WHILE\s?)(.+)?", RegexOptions.IgnoreCase);
					if (m.Success) {
						bloc.Enfants.RemoveAt(bloc.Enfants.Count - 1);
						bloc.Condition += "|" + ReplaceWDOperator(m.Groups[1].Value).Trim();
					}
					Enfants.Add(bloc);
					return true;
				}
				return false;
			}
			/// <summary>
			/// Regroupe le bloc en variable POUR for
			/// </summary>
			/// <returns></returns>
			private bool AjouterPour(string[] lines) {
				var m = Regex.Match(lines[_iLine], @"(?:POUR\s|FOR\s)(.+?)(?:\s?=\s?)(.+)(?:\s(?:_A_|A)\s)(.+)", RegexOptions.IgnoreCase);
				if (m.Success && m.Index == 0) {
					_iLine++;
					// Splits "end PAS step"; with no step the loop goes up by one. A step starting
					// with '-' flips the test to >=.
					var codeEnd = Regex.Split(m.Groups[3].Value, @"\s(?:_PAS_|PAS|_TO_|TO)\s", RegexOptions.IgnoreCase);
					var bloc = new WDBloc(LireBloc(lines, incFin: true), BlocType.Pour, this);//For/FIN
					// The loop variable is declared as int only if no enclosing block declares it.
					if (!IsWDVarDeclared(this, m.Groups[1].Value.Trim()))
						bloc.Condition = "int ";
					bloc.Condition += m.Groups[1].Value + "=" + m.Groups[2].Value + ";";
					if (codeEnd.Length == 2) {
						bool negatif = (codeEnd[1].Trim()[0] == '-');
						bloc.Condition += string.Format("{0}{1}={2};{3}+={4}",
							m.Groups[1].Value,
							(negatif ? '>' : '<'),
							codeEnd[0],
							m.Groups[1].Value,
							codeEnd[1]
						);
					} else {
						bloc.Condition += m.Groups[1].Value + "<=" + codeEnd[0] + ";" + m.Groups[1].Value + "++";
					}
					Enfants.Add(bloc);
					return true;
				}
				return false;
			}
			/// <summary>
			/// Regroupe le bloc en variable SELON switch
			/// </summary>
			/// <returns></returns>
			private bool AjouterSelon(string[] lines) {
				var m = Regex.Match(lines[_iLine], @"(?:SELON\s+|SWITCH\s+)(.+)", RegexOptions.IgnoreCase);
				if (m.Success && m.Index == 0) {
					_iLine++;
					var bloc = new WDBloc(LireBloc(lines, incFin: true), BlocType.Selon, this);//Selon/FIN
					bloc.Condition = ReplaceWDOperator(m.Groups[1].Value);
					Enfants.Add(bloc);
					return true;
				}

				return false;
			}
			/// <summary>
			/// Regroupe le bloc en variable SINON/SI if/.../ELSE
			/// </summary>
			/// <param name="lines"></param>
			/// <returns></returns>
			private bool AjouterSinon(string[] lines) {
				var m = Regex.Match(lines[_iLine], @"(?:ELSE\b(?:\s+IF\s+)?|(?:SINON\b(?:\s+SI\s+)?))(.+)?", RegexOptions.IgnoreCase);
				if (m.Success && m.Index == 0) {
					_iLine++;
					var bloc = new WDBloc(LireBloc(lines, "SINON\\b|ELSE\\b"), BlocType.Sinon, this);//Sinon/ ... / FIN ou SINON/ ...sinon .../FIN ou SINON SI X=Y /.../SINON/..../FIN
					bloc.Condition = ReplaceWDOperator(m.Groups[1].Value);
					// Sinon is added to the parent so it follows the matching Si in the generated
					// sequence.
					Parent.Enfants.Add(bloc);
					return true;
				}
				return false;
			}
			/// <summary>
			/// Regroupe le bloc en variable SI if
			/// </summary>
			/// <returns></returns>
			private bool AjouterSi(string[] lines) {
				var m = Regex.Match(lines[_iLine], @"(?:IF\s|SI\s)(.+)(?:THEN\s?|ALORS\s?)(?:(?:(.+)(?:ELSE\s|SINON\s)(.+))|(.+))?", RegexOptions.IgnoreCase);
				if (m.Success && m.Index == 0) {
					_iLine++;
					if (!string.IsNullOrEmpty(m.Groups[2].Value)) {
						//if x=1 then DoIt() else DoElse()
						var bloc = new WDBloc(m.Groups[2].Value, BlocType.Si, this);
						bloc.Condition = ReplaceWDOperator(m.Groups[1].Value);
						Enfants.Add(bloc);
						if (!string.IsNullOrEmpty(m.Groups[3].Value)) {
							bloc = new WDBloc(m.Groups[3].Value, BlocType.Sinon, this);
							Enfants.Add(bloc);
						}
					} else if (!string.IsNullOrEmpty(m.Groups[4].Value)) {
						//if x=1 DoIt()
						var bloc = new WDBloc(m.Groups[4].Value, BlocType.Si, this);
						bloc.Condition = ReplaceWDOperator(m.Groups[1].Value);
						Enfants.Add(bloc);
					} else {
						//if x=1 ... fin
						int positionSi = Enfants.Count;
						var bloc = new WDBloc(LireBloc(lines, incFin: true), BlocType.Si, this);
						bloc.Condition = ReplaceWDOperator(m.Groups[1].Value);
						if (Enfants.Count > positionSi)  //Indicateur pour décaler le Si de l'ordre exécution (sinon il se retrouve à la fin à cause de la recursion)
							Enfants.Insert(positionSi, bloc);
						else
							Enfants.Add(bloc);
					}

					return true;
				}
				return false;
			}
			/// <summary>
			/// Analyse les variables du bloc si la ligne de code en est une
			/// </summary>
			/// <param name="lines"></param>
			/// <returns>Vrai si la ligne déclare des variables, faux sinon</returns>
			private bool ChercheVariable(string[] lines) {
				// Parses "a, b sont des entier = (1,2)": names, type, "sans signe", byte size and
				// values; values are used only when their count equals the name count.
				var m = Regex.Match(lines[_iLine], @"(.+)\s+(?:est|sont)(?:\s+(?:une?|des)?)\s+([^\s]+)(\s+sans\s+signe)?(\s+système)?(?:\s+sur\s+(\d+)\s+octets?)?(?:\s+[=]\s+([^\s]+))?", RegexOptions.IgnoreCase);
				if (m.Success) {
					var namevars = m.Groups[1].Value.Split(new char[] { ',', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries);
					var values = m.Groups[6].Value.Trim('(', ')').Split(new char[] { ',' });
					for (int i = 0; i < namevars.Length; i++) {
						var variable = new WDVar(namevars[i], m.Groups[2].Value, m.Groups[3].Success, values.Length == namevars.Length ? values[i] : null);
						Variables.Add(variable);
					}
					_iLine++;
					return true;
				}
				return false;
			}
			/// <summary>
			/// Récupère un bloc de code depuis une liste de lignes
			/// </summary>
			/// <param name="lines"></param>
			/// <param name="stopOn"></param>
			/// <param name="incFin"></param>
			/// <returns></returns>
			private string LireBloc(string[] lines, string stopOn = null, bool incFin = false) {
				StringBuilder sb = new StringBuilder();
				int nbBlocsComplets = 0;
				lines[_iLine] = lines[_iLine].Trim();
				var curLine = lines[_iLine].ToUpper();
				do {
					if (RegexStartsWith(curLine, @"FIN\b|END\b|A\s+FAIRE\s+TANTQUE\s?"))
						nbBlocsComplets--; // (We decrement because it's the end of a sub block
					if (RegexStartsWith(curLine, @"SI\s|IF\s") && !IsSiInline(lines[_iLine]) || RegexStartsWith(curLine, @"POUR\s|FOR\s|TANTQUE\s|WHILE\s|BOUCLE\b|LOOP\b|SELON\s|SWITCH\s"))
						nbBlocsComplets++; // (We increment because it's the start of a sub block
					sb.Append(lines[_iLine] + Environment.NewLine);
					_iLine++;
					if (_iLine < lines.Length) {
						lines[_iLine] = lines[_iLine].Trim();
						curLine = lines[_iLine].ToUpper();
						if (stopOn != null && nbBlocsComplets == 0 && RegexStartsWith(curLine, stopOn)) break;
					}

				} while (_iLine < lines.Length && (!RegexStartsWith(curLine, @"FIN\b|END\b") || nbBlocsComplets > 0));
				// With incFin the closing FIN line is kept in the block text, where the child's
				// Parse stops on it.
				if (_iLine < lines.Length & incFin) {
					sb.Append(lines[_iLine] + Environment.NewLine);
					_iLine++;
				}
				return sb.ToString();
			}
			/// <summary>
			/// Vérifie si une variable WL est déjà déclarée
			/// </summary>
			/// <param name="bloc">Bloc pour chercher la varible</param>
			/// <param name="name">Nom de la variable</param>
			/// <returns></returns>
			private bool IsWDVarDeclared(WDBloc bloc, string name) {
				//Vérifie si dans ce bloc
				foreach(var v in bloc.Variables) {
					if (string.Compare(v.Name, name, true) == 0)
						return true;
				}
				//sinon regarder dans les blocs parents
				if (bloc.Parent != null)
					return IsWDVarDeclared(bloc.Parent, name);
				else
					return false;
			}
			/// <summary>
			/// Change les operateurs logique pour C#
			/// </summary>
			/// <param name="input"></param>
			/// <returns></returns>
			private string ReplaceWDOperator(string input) {
				return Regex.Replace(
						Regex.Replace(
						Regex.Replace(
						Regex.Replace(
						Regex.Replace(input.Replace("<>", "!="),
						@"([^<>!])([=])", "$1=="),
						@"\s_ET_\s", " && "),
						@"\s_OU_\s", " || "),
						@"\sET\s", " & "),
						@"\sOU\s", " | ").Trim();
			}
			/// <summary>
			/// Vérifie si une string commence par une regex donnée
			/// </summary>
			/// <param name="input"></param>
			/// <param name="pattern"></param>
			/// <param name="ignoreCase"></param>
			/// <returns></returns>
			private bool RegexStartsWith(string input, string pattern, bool ignoreCase = true) {
				var m = Regex.Match(input, pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
				return (m.Success && m.Index == 0);
			}
			/// <summary>
			/// Détecte si le SI has un complement
			/// </summary>
			/// <param name="line"></param>
			/// <returns></returns>
			private bool IsSiInline(string line) {
				var m = Regex.Match(line, @"(?:IF\s|SI\s)(.+)(?:THEN\s?|ALORS\s?)(?:(?:(.+)(?:ELSE\s|SINON\s)(.+))|(.+))?", RegexOptions.IgnoreCase);
				return (m.Success && (!string.IsNullOrEmpty(m.Groups[2].Value) || !string.IsNullOrEmpty(m.Groups[4].Value)));
			}
		}

		private class WDVar {
            /// <summary>
            /// Nom de la variable
            /// </summary>
			public string Name { get; }
            /// <summary>
            /// Type de la variable (depuis TypeCode .net)
            /// </summary>
			public TypeCode Type { get; }
            /// <summary>
            /// Valeur de la variable
            /// </summary>
			public object Valeur { get; set; }
			/// <summary>
			/// Identifier une variable WL
			/// </summary>
			/// <param name="name"></param>
			/// <param name="type"></param>
			/// <param name="value"></param>
			public WDVar(string name, string type, bool notSigned, string value = null) {
				Name = name;
				// Accents and a plural "s" are stripped so "booléens" and "booleen" both match;
				// an unknown type leaves Type at TypeCode.Empty, the default.
				switch (SansAccent(type.ToUpper()).TrimEnd('S')) {
					case "BOOLEEN":
						Type = TypeCode.Boolean;
						// Vrai and Faux, or "true" and "false" for Convert.ToBoolean, case-insensitive;
						// other text throws.
						Valeur = (!string.IsNullOrEmpty(value) && string.Compare(value.Trim(), "Faux", true) != 0
							&& (string.Compare(value.Trim(), "Vrai", true) == 0 || Convert.ToBoolean(value)));
						break;
					case "CHAINE":
						Type = TypeCode.String;
						Valeur = string.IsNullOrEmpty(value) ? "" : value.Trim('"');
						break;
					case "ENTIER":
						if (notSigned) {
							Type = TypeCode.UInt64;
							Valeur = string.IsNullOrEmpty(value) ? (ulong)0 : Convert.ToUInt64(value);
						} else {
							Type = TypeCode.Int64;
							Valeur = string.IsNullOrEmpty(value) ? (long)0 : Convert.ToInt64(value);
						}
						break;
					case "REEL":
						Type = TypeCode.Double;
						Valeur = string.IsNullOrEmpty(value) ? 0d : Convert.ToDouble(value, CultureInfo.InvariantCulture);
						break;
					case "MONETAIRE":
					case "NUMERIQUE":
						Type = TypeCode.Decimal;
						Valeur = string.IsNullOrEmpty(value) ? (decimal)0 : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
						break;
					case "VARIANT":
					case "BUFFER":
					case "DATE":
					case "DATEHEURE":
					case "HEURE":
					case "DUREE":
						Type = TypeCode.Object; Valeur = "TODO"; break;
				}
			}
			//To remove accents
			/// <summary>
			/// Supprimer les accents sur une chaine
			/// </summary>
			/// <param name="input"></param>
			/// <returns></returns>
			private string SansAccent(string input) {
				var sb = new StringBuilder(input.Length);
				// FormD splits accented letters into base plus combining mark; the marks are
				// dropped and the rest recomposed.
				string decomposedString = input.Normalize(NormalizationForm.FormD);
				for (int i = 0; i < decomposedString.Length; i++) {
					char c = decomposedString[i];
					if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
						sb.Append(c);
				}
				return sb.ToString().Normalize(NormalizationForm.FormC);
			}
		}
	}
}
