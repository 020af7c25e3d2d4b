#!/bin/sh
# Writes MadLib's word lists (Resources/WordsForMadLib under the folder given) from Debian's
# wordnet-base: its adverbs, adjectives, verbs and nouns of lower-case letters, and the words of
# the wamerican list that inflect them (verbs ending in -s and -ing, plural nouns). Each list is
# sorted and ends each word with CRLF, as MadLib's search expects.
set -e
wn=/usr/share/wordnet dict=/usr/share/dict/american-english out="$1/Resources/WordsForMadLib"
mkdir -p "$out/adverbs" "$out/verbs" "$out/adjectives" "$out/nouns"
lemmas() { awk '$1 ~ /^[a-z]+$/ { print $1 }' "$wn/index.$1"; }
# inflected SUFFIX LEMMAS: the dictionary's words that are a lemma plus the suffix (-s: also -es
# and y to -ies; -ing: also a dropped e or a doubled last letter).
inflected() {
  lemmas "$2" | awk -v suf="$1" 'NR == FNR { base[$1] = 1; next }
    $0 ~ "^[a-z]+" suf "$" {
      n = length($0); s = substr($0, 1, n - length(suf))
      if (base[s] || (suf == "s" && ($0 ~ /(s|x|z|ch|sh|o)es$/ && base[substr($0, 1, n - 2)] || $0 ~ /ies$/ && base[substr($0, 1, n - 3) "y"])) \
        || (suf == "ing" && (base[s "e"] || substr(s, length(s)) == substr(s, length(s) - 1, 1) && base[substr(s, 1, length(s) - 1)])))
        print }' - "$dict"
}
write() { LC_ALL=C sort -u | awk '{ printf "%s\r\n", $0 }' > "$1"; }
lemmas adv | write "$out/adverbs/6K adverbs.txt"
lemmas adj | write "$out/adjectives/28K adjectives.txt"
lemmas verb | write "$out/verbs/31K verbs.txt"
inflected s verb | write "$out/verbs/verbs_end_with_s.txt"
inflected ing verb | write "$out/verbs/verbs_end_with_ing.txt"
{ lemmas noun; inflected s noun; } | write "$out/nouns/91K nouns.txt"
