/*
 * Holds one question's scan results and works out a single review state from them. That state
 * drives the label text, the hex colour strings and whether the bubble preview shows. The derived
 * properties are getters with no backing field. Each setter therefore returns early when the value
 * is unchanged, and otherwise stores it and raises change notifications for its own name and for
 * every derived property that reads it. The string "-" marks a missing answer throughout. Only a
 * real change to DetectedAnswer also calls the AnswerChanged callback with this row.
 */
using System;
using System.Windows.Media;

namespace StudentExamStudio.ViewModels
{
    public sealed class ReviewAnswerRow : ViewModelBase
    {
        /// <summary>
        /// While this holds "-", StateKind and DetectedDisplayText report Blank and IsCorrect is
        /// false.
        /// </summary>
        private string _detectedAnswer = "-";
        private string _correctAnswer = "-";
        private string _secondChoice = "-";
        private bool _isAmbiguous;
        private bool _isSkipped;
        private bool _isDoubleMark;
        private string _gapText = "-";
        private string _diagnosticText = "No scan diagnostics";
        private ImageSource? _bubblePreview;

        /// <summary>
        /// This property raises no change notification, so a new value set after binding will not
        /// refresh the view.
        /// </summary>
        public int QuestionNumber { get; set; }

        public string CorrectAnswer
        {
            get => _correctAnswer;
            set
            {
                // The string == comparison is ordinal and case-sensitive, so changing "a" to "A"
                // counts as a change and raises notifications, even though IsCorrect ignores case.
                if (_correctAnswer == value) return;
                _correctAnswer = value;
                // IsCorrect, and through it StateKind and the state text, colours and preview
                // visibility, all read CorrectAnswer, so each is re-announced here.
                OnPropertyChanged(nameof(CorrectAnswer));
                OnPropertyChanged(nameof(IsCorrect));
                OnPropertyChanged(nameof(StateKind));
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(StateForeground));
                OnPropertyChanged(nameof(StateBackground));
                OnPropertyChanged(nameof(StateBorder));
                OnPropertyChanged(nameof(DetectedDisplayText));
                OnPropertyChanged(nameof(BubblePreviewVisibility));
            }
        }

        public string DetectedAnswer
        {
            get => _detectedAnswer;
            set
            {
                if (_detectedAnswer == value) return;
                _detectedAnswer = value;
                OnPropertyChanged(nameof(DetectedAnswer));
                OnPropertyChanged(nameof(IsCorrect));
                OnPropertyChanged(nameof(StateKind));
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(StateForeground));
                OnPropertyChanged(nameof(StateBackground));
                OnPropertyChanged(nameof(StateBorder));
                OnPropertyChanged(nameof(DetectedDisplayText));
                OnPropertyChanged(nameof(BubblePreviewVisibility));
                // This runs after the notifications and only when the value really changed;
                // changes to the correct answer or to the flags never invoke it.
                AnswerChanged?.Invoke(this);
            }
        }

        public string SecondChoice
        {
            get => _secondChoice;
            set
            {
                // No derived property reads SecondChoice, so only its own name is raised.
                if (_secondChoice == value) return;
                _secondChoice = value;
                OnPropertyChanged(nameof(SecondChoice));
            }
        }

        public bool IsAmbiguous
        {
            get => _isAmbiguous;
            set
            {
                if (_isAmbiguous == value) return;
                _isAmbiguous = value;
                // DetectedDisplayText is not re-announced because that text does not look at
                // ambiguity; IsCorrect does.
                OnPropertyChanged(nameof(IsAmbiguous));
                OnPropertyChanged(nameof(IsCorrect));
                OnPropertyChanged(nameof(StateKind));
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(StateForeground));
                OnPropertyChanged(nameof(StateBackground));
                OnPropertyChanged(nameof(StateBorder));
                OnPropertyChanged(nameof(BubblePreviewVisibility));
            }
        }

        public bool IsSkipped
        {
            get => _isSkipped;
            set
            {
                // Skipped wins over every other state in StateKind, so turning it on or off can
                // change every derived value.
                if (_isSkipped == value) return;
                _isSkipped = value;
                OnPropertyChanged(nameof(IsSkipped));
                OnPropertyChanged(nameof(StateKind));
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(StateForeground));
                OnPropertyChanged(nameof(StateBackground));
                OnPropertyChanged(nameof(StateBorder));
                OnPropertyChanged(nameof(DetectedDisplayText));
                OnPropertyChanged(nameof(BubblePreviewVisibility));
            }
        }

        public bool IsDoubleMark
        {
            get => _isDoubleMark;
            set
            {
                if (_isDoubleMark == value) return;
                _isDoubleMark = value;
                OnPropertyChanged(nameof(IsDoubleMark));
                OnPropertyChanged(nameof(StateKind));
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(StateForeground));
                OnPropertyChanged(nameof(StateBackground));
                OnPropertyChanged(nameof(StateBorder));
                OnPropertyChanged(nameof(DetectedDisplayText));
                OnPropertyChanged(nameof(BubblePreviewVisibility));
            }
        }

        public string GapText
        {
            get => _gapText;
            set
            {
                // GapText feeds no derived property, so it raises only its own name.
                if (_gapText == value) return;
                _gapText = value;
                OnPropertyChanged(nameof(GapText));
            }
        }

        public string DiagnosticText
        {
            get => _diagnosticText;
            set
            {
                if (_diagnosticText == value) return;
                _diagnosticText = value;
                OnPropertyChanged(nameof(DiagnosticText));
            }
        }

        public ImageSource? BubblePreview
        {
            get => _bubblePreview;
            set
            {
                // This compares references, so assigning a new ImageSource instance with identical
                // content still counts as a change.
                if (ReferenceEquals(_bubblePreview, value)) return;
                _bubblePreview = value;
                OnPropertyChanged(nameof(BubblePreview));
                // Visibility depends on the preview being non-null, so it must be re-announced
                // whenever the image changes.
                OnPropertyChanged(nameof(BubblePreviewVisibility));
            }
        }

        // Show preview either when the answer is wrong or when it is ambiguous.
        public System.Windows.Visibility BubblePreviewVisibility =>
            BubblePreview != null && (StateKind == ReviewAnswerState.Wrong || StateKind == ReviewAnswerState.Ambiguous)
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

        /// <summary>
        /// Example: detected "b", correct "B", not ambiguous gives true. Skipped and double-mark
        /// flags are not checked here, so this can be true while StateKind reports Skipped.
        /// </summary>
        public bool IsCorrect => DetectedAnswer != "-" && !IsAmbiguous &&
                                 string.Equals(DetectedAnswer, CorrectAnswer, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The checks run in order of precedence. Example: a row flagged both skipped and double
        /// gives Skipped, and a row with detected "-" that is also ambiguous gives Blank, so its
        /// preview stays hidden.
        /// </summary>
        public ReviewAnswerState StateKind
        {
            get
            {
                if (IsSkipped) return ReviewAnswerState.Skipped;
                if (IsDoubleMark) return ReviewAnswerState.DoubleMark;
                if (DetectedAnswer == "-") return ReviewAnswerState.Blank;
                if (IsAmbiguous) return ReviewAnswerState.Ambiguous;
                return IsCorrect ? ReviewAnswerState.Correct : ReviewAnswerState.Wrong;
            }
        }

        /// <summary>
        /// This repeats StateKind's first three checks but has no ambiguity case, so an ambiguous
        /// row shows the detected letter itself.
        /// </summary>
        public string DetectedDisplayText =>
            IsSkipped ? "Skipped" :
            IsDoubleMark ? "Double" :
            DetectedAnswer == "-" ? "Blank" :
            DetectedAnswer;

        /// <summary>
        /// The default arm covers any ReviewAnswerState value not listed above.
        /// </summary>
        public string StateText =>
            StateKind switch
            {
                ReviewAnswerState.Correct => "Correct",
                ReviewAnswerState.Wrong => "Wrong",
                ReviewAnswerState.Ambiguous => "Ambiguous",
                ReviewAnswerState.Skipped => "Skipped",
                ReviewAnswerState.DoubleMark => "Double",
                ReviewAnswerState.Blank => "Blank",
                _ => "Not detected"
            };

        /// <summary>
        /// Colours are returned as hex strings rather than brushes. Skipped and Blank share the
        /// same colours here and in the background and border sets.
        /// </summary>
        public string StateForeground =>
            StateKind switch
            {
                ReviewAnswerState.Correct => "#166534",
                ReviewAnswerState.Wrong => "#991B1B",
                ReviewAnswerState.Ambiguous => "#B45309",
                ReviewAnswerState.Skipped => "#92400E",
                ReviewAnswerState.DoubleMark => "#6B21A8",
                ReviewAnswerState.Blank => "#92400E",
                _ => "#6B7280"
            };

        /// <summary>
        /// Each arm pairs with the same state in StateForeground and StateBorder, so a new state
        /// needs an arm in all three.
        /// </summary>
        public string StateBackground =>
            StateKind switch
            {
                ReviewAnswerState.Correct => "#ECFDF5",
                ReviewAnswerState.Wrong => "#FEF2F2",
                ReviewAnswerState.Ambiguous => "#FFFBEB",
                ReviewAnswerState.Skipped => "#FEF3C7",
                ReviewAnswerState.DoubleMark => "#F5F3FF",
                ReviewAnswerState.Blank => "#FEF3C7",
                _ => "#F8FAFC"
            };

        /// <summary>
        /// States missing from this switch fall back to the neutral border colour.
        /// </summary>
        public string StateBorder =>
            StateKind switch
            {
                ReviewAnswerState.Correct => "#86EFAC",
                ReviewAnswerState.Wrong => "#FCA5A5",
                ReviewAnswerState.Ambiguous => "#FCD34D",
                ReviewAnswerState.Skipped => "#F59E0B",
                ReviewAnswerState.DoubleMark => "#C084FC",
                ReviewAnswerState.Blank => "#F59E0B",
                _ => "#CBD5E1"
            };

        /// <summary>
        /// Only the DetectedAnswer setter invokes this delegate, passing this row. Assigning a new
        /// delegate replaces the earlier one, and while it is null nothing is called.
        /// </summary>
        public Action<ReviewAnswerRow>? AnswerChanged { get; set; }
    }
}
