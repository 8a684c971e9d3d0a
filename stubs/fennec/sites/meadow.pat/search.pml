light-pml 1
title Search Meadow
h1 Search
p You looked for: {q}
p Nothing on Meadow matches yet.
link / Back to Meadow
