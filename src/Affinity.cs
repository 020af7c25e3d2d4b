// This is the chosen affinity for each bear. Note that the order of these elements was designed to correspond to the
// list of affinities in affinity-stats.csv.
public enum Affinity
{
    Happy, // Letter length
    Sad,   // Letter scores
    Angry, // Word length
    Scary, // Word score
    Brave  // Average word length
}
